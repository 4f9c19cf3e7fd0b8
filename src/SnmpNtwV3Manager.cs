/*
 * Builds an SNMPv3 manager from user credentials, algorithms, context and local endpoint, and runs
 * every Get, GetNext, Set and Walk through the inherited implementation inside one wrapper. The
 * wrapper looks at reflection-wrapped failures raised from a .NET cryptography factory method and
 * turns them into a logged FIPS compliance exception that names the algorithm. Every other failure
 * passes through unchanged.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Sockets;
using NetToolWorks.Snmp;

namespace GalneVex
{
    public class SnmpNtwV3Manager : SnmpNtwManagerBase
    {
        public SnmpNtwV3Manager(string username, string authenticationPassword, SnmpAuthenticationAlgorithm authenticationAlgorithm, string privacyPassword, SnmpPrivacyAlgorithm privacyAlgorithm, SnmpContextInformation context, IPEndPoint localEndPoint)
        {
            Manager = Factory.GetVersion3Manager(username, authenticationPassword, authenticationAlgorithm, privacyPassword, privacyAlgorithm, context, localEndPoint);
        }

        public override SnmpVariableCollection Get(DeviceAddress device, string oid, int timeout)
        {
            return SnmpOperation(
                () =>
                    base.Get(device, oid, timeout)
            );
        }

        public override SnmpVariableCollection Get(DeviceAddress device, string[] oids, int timeout)
        {
            return SnmpOperation(
                () =>
                    base.Get(device, oids, timeout)
            );
        }

        public override SnmpVariableCollection GetNext(DeviceAddress device, string oid, int timeout)
        {
            return SnmpOperation(
                () =>
                    base.GetNext(device, oid, timeout)
            );
        }

        public override SnmpVariableCollection Set(DeviceAddress device, SnmpVariableCollection variables, int timeout)
        {
            return SnmpOperation(
                () =>
                    base.Set(device, variables, timeout)
            );
        }

        public override SnmpVariableCollection Walk(DeviceAddress device, string oid, int timeout)
        {
            return SnmpOperation(
                () =>
                    base.Walk(device, oid, timeout)
            );
        }

        /// <summary>
        /// Runs the operation and examines only a TargetInvocationException; any other exception
        /// type propagates untouched.
        /// </summary>
        static SnmpVariableCollection SnmpOperation(Func<SnmpVariableCollection> snmpOperation)
        {
            try
            {
                return snmpOperation();
            }
            catch (TargetInvocationException ex)
            {
                // Searches the stack trace for a frame calling a Create method under a
                // Cryptography namespace, and the greedy pattern stays on one line, so a frame
                // like System.Security.Cryptography.MD5.Create() matches Cryptography.MD5.Create(
                // and the message below names Cryptography.MD5.
                var match = Regex.Match(ex.StackTrace, @"Cryptography\..*\.Create\(");

                // With no such frame the original exception is rethrown with its stack intact.
                if (match.Success == false) throw;

                string message = string.Format("src=SnmpNtwV3Manager, method=SnmpOperation, message=Attempted to use a non-FIPS compliant SNMPv3 algorithm[{0}] on a host in FIPS mode.", match.Value.Replace(".Create(", ""));

                EapLog.GalneVexLog.Error(message);

                // The new exception carries only the message text, with the original exception not
                // attached as its inner exception.
                throw new EapSnmpV3FipsComplianceException(message);
            }
        }
    }
}
