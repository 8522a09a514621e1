/*
 * Command message that carries an optional Guid Id, a command name, string arguments and float
 * values, all marked for data-contract serialization. Equality compares only CommandName and Args,
 * so Id and Values play no part in it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Serialization;

namespace Zalbevan.AbletonPlugin
{
    [DataContract]
    public class AbletonCommand : IEquatable<AbletonCommand>
    {
        [DataMember]
        public Guid? Id { get; set; }

        [DataMember]
        public string CommandName { get; set; }

        [DataMember]
        public string[] Args { get; set; }

        [DataMember]
        public float[] Values { get; set; }

        public AbletonCommand(string commandName = null, string[] args = null, float[] values = null)
        {
            this.CommandName = commandName;
            this.Args = args;
            this.Values = values;
        }

        public bool Equals(AbletonCommand other)
        {
            if(other is null)
            {
                return false;
            }

            // Args match when both are null, or when both hold the same strings in the same order.
            // A null array never equals an empty one, so new string[0] and null differ.
            if(this.CommandName == other.CommandName
                && (this.Args == null && other.Args == null
                || this.Args != null && other.Args != null && this.Args.SequenceEqual(other.Args)))
            {
                return true;
            }

            return false;
        }
    }
}
