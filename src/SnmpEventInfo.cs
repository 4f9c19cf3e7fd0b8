/*
 * Holds one received SNMP message: the sender's address and its variable bindings keyed by object
 * identifier. ToString prints them one per line.
 */
using System;
using System.Collections.Generic;
using GalneVex;
using log4net;
using NetToolWorks.Snmp;
using NetToolWorks.Snmp.Management;

namespace GalneVex
{
    public class SnmpEventInfo
    {
        System.Net.IPAddress source;
        /// <summary>
        /// Keeps bindings in arrival order for ToString; assigning an existing key replaces its
        /// value in place.
        /// </summary>
        System.Collections.Specialized.OrderedDictionary list;

        public System.Net.IPAddress Source { get { return this.source; } set { this.source = value; } }
        public System.Collections.Specialized.OrderedDictionary List { get { return this.list; } }

        public SnmpEventInfo()
        {
            this.list = new System.Collections.Specialized.OrderedDictionary();
        }

        public override string ToString()
        {
            string result = "Source: " + this.Source + System.Environment.NewLine;
            foreach (System.Collections.DictionaryEntry entry in this.list)
            {
                result += entry.Key + ": " + entry.Value + System.Environment.NewLine;
            }

            return result;
        }
    }
}
