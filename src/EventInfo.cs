/*
 * Holds an event's source address and its name/value pairs in the order they were added, and
 * prints them one per line.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Net;

namespace GalneVex
{
    public class EventInfo
    {
        private IPAddress source;
        private OrderedDictionary list;

        public EventInfo()
        {
            this.list = new OrderedDictionary();
        }

        public IPAddress Source
        {
            get { return source; }
            set { source = value; }
        }

        public OrderedDictionary List
        {
            get { return list; }
        }

        /// <summary>
        /// Produces a header line, a Source line, then one Key: Value line per entry in the order
        /// added. A null Source prints as an empty value.
        /// </summary>
        public override string ToString()
        {
            var str = "EventInfo: " + Environment.NewLine + "Source: " + Source + Environment.NewLine;

            foreach (DictionaryEntry entry in list)
            {
                str += String.Concat(entry.Key, ": ", entry.Value, Environment.NewLine);
            }

            return str;
        }
    }
}
