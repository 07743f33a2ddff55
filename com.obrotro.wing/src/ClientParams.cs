using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace com.obrotro.wing
{
    /// <summary>
    /// Utility class for managing collections of client parameters
    /// by ordered name.
    /// </summary>
    public class ClientParams
    {
        sealed class ParamRecord
        {
            public ParamRecord()
            {
            }

            public String Value
            {
                get; set;
            }

            public bool IsLiteral
            {
                get; set;
            }
        }
        /// <summary>
        /// Sorted by key, so GetNames and ToString list names in the same order. A null name makes
        /// lookups and writes throw.
        /// </summary>
        readonly SortedDictionary<String, ParamRecord> clientParams =
            new SortedDictionary<string, ParamRecord>();


        /// <summary>
        /// Default constructor.
        /// </summary>
        public ClientParams()
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="src">instance of ClientParams to be copied</param>
        public ClientParams(ClientParams src)
        {
            if (src == null)
            {
                throw new ArgumentException("ClientParams copy ctor cannot have null param");
            }
            foreach (KeyValuePair<String, ParamRecord> entry in src.clientParams)
            {
                // Records are shared with src. Setters here always store a new record rather than
                // editing one, so later sets on either instance do not show in the other.
                clientParams[entry.Key] = entry.Value;
            }
        }


        /// <summary>
        /// Returns the value for the specified key, or null if the key hasn't been set.
        /// </summary>
        /// <param name="name">parameter name</param>
        /// <returns>value or null</returns>
        public String getParam(String name)
        {
            ParamRecord rec;
            if (!clientParams.TryGetValue(name, out rec))
            {
                // Setters turn a null value into "", so null here means only that the name was
                // never set or was removed.
                return null;
            }
            return rec.Value;
        }

        /// <summary>
        /// Returns true if the specified key has a literal value.
        /// </summary>
        /// <param name="name">param name</param>
        /// <returns>true if this is a literal</returns>
        public Boolean isLiteralParam(String name)
        {
            ParamRecord rec;
            if (!clientParams.TryGetValue(name, out rec))
            {
                return false;
            }
            return rec.IsLiteral;
        }


        /// <summary>
        /// Set a new string value for the specified key. Replaces any existing value.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void setStringParam(String name, String value)
        {
            // A null value is stored as "", and any literal flag on an earlier value for this name
            // is dropped.
            var rec = new ParamRecord()
            {
                Value = value ?? "",
                IsLiteral = false
            };
            clientParams[name] = rec;
        }

        /// <summary>
        /// Set a new (quoted) literal value for the specified key. Replaces any existing value.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void setLiteralParam(String name, String value)
        {
            var rec = new ParamRecord()
            {
                Value = value ?? "",
                IsLiteral = true
            };
            clientParams[name] = rec;
        }


        /// <summary>
        /// Remove any existing value for the specified key.
        /// </summary>
        /// <param name="name"></param>
        public void removeParam(String name)
        {
            // Removing a name that is not present does nothing.
            clientParams.Remove(name);
        }


        /// <summary>
        /// Return the set of parameter names, sorted alphabetically.
        /// </summary>
        /// <returns></returns>
        public List<String> GetNames()
        {
            // A snapshot in key order; later changes to the parameters do not alter the returned
            // list.
            return new List<string>(clientParams.Keys);
        }

        public override String ToString()
        {
            string v = "";
            foreach (var kvp in clientParams)
            {
                // E.g. "a" set as string "x" and "b" as literal "y" gives "[(a,S:x)(b,L:y)]". With
                // no entries the result is "[]".
                v = v + "(" + kvp.Key + "," + (kvp.Value.IsLiteral ? "L:" : "S:") + kvp.Value.Value + ")";
            }

            return "[" + v + "]";
        }
    }
}
