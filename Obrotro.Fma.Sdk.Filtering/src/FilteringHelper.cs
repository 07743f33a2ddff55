using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;

namespace Obrotro.Fma.Sdk.Filtering
{
    /// <summary>
    /// Helpers that turn a cmdlet's bound parameters and the variables named in its Filter script
    /// into dictionaries for remote filtering, and trim result objects to requested properties.
    /// </summary>
    public static class FilteringHelper
    {
        /// <summary>
        /// Given a Cmdlet instance, return the value of a parameter it was provided
        /// </summary>
        /// <typeparam name="T">The type of the parameter</typeparam>
        /// <param name="cmdlet">The cmdlet</param>
        /// <param name="name">The parameter name</param>
        /// <param name="defaultValue">If the parameter does not exist, return this value instead</param>
        /// <returns>The parameter value, or defaultValue</returns>
        public static T GetParameter<T>(PSCmdlet cmdlet, string name, T defaultValue)
        {
            object value;
            if (cmdlet.MyInvocation.BoundParameters.TryGetValue(name, out value))
            {
                // A bound value of another type throws InvalidCastException here rather than
                // falling back to defaultValue.
                return (T)value;
            }
            return defaultValue;
        }

        /// <summary>
        /// Given a Cmdlet instance, return an indication of whether a switch
        /// parameter was supplied, returning false if it was not
        /// </summary>
        /// <param name="cmdlet">The cmdlet</param>
        /// <param name="name">The name of the switch parameter</param>
        /// <returns>The parameter value, or false</returns>
        public static bool GetSwitchParameter(PSCmdlet cmdlet, string name)
        {
            object value;
            if (cmdlet.MyInvocation.BoundParameters.TryGetValue(name, out value))
            {
                // Throws InvalidCastException if the named parameter is bound but is not a
                // SwitchParameter.
                return ((SwitchParameter)value).ToBool();
            }
            return false;
        }

        /// <summary>
        /// Determine the remote operation name from the Cmdlet instance by removing
        /// the hyphen from the command name.
        /// </summary>
        /// <param name="cmdlet">The cmdlet containing command invocation details</param>
        /// <returns>The remote operation name</returns>
        public static string RemoteOperationName(PSCmdlet cmdlet)
        {
            // Format of command name is {verb}-{noun}
            return cmdlet.MyInvocation.MyCommand.Name.Replace("-", string.Empty);
        }

        /// <summary>
        ///  Determine the remote operation name from the Cmdlet instance by removing
        ///  the hyphen and the service type from the command name.
        /// </summary>
        /// <param name="cmdlet">The cmdlet containing command invocation details</param>
        /// <param name="serviceType">Service type</param>
        /// <returns>The remote operation name</returns>
        public static string RemoteOperationName(PSCmdlet cmdlet, string serviceType)
        {
            // Format of command name is {verb}-{noun}
            return cmdlet.MyInvocation.MyCommand.Name.Replace("-" + serviceType, string.Empty);
        }

        /// <summary>
        /// Return:
        ///   *the verb from the CmdletAttribute if it exists
        ///   * InvalidOperationException if the cmdlet does not have a CmdletAttribute
        /// </summary>
        /// <param name="cmdlet">The cmdlet</param>
        /// <returns>The verb name</returns>
        public static string CmdletVerb(Cmdlet cmdlet)
        {
            var attr = (CmdletAttribute)Attribute.GetCustomAttribute(cmdlet.GetType(), typeof(CmdletAttribute));
            if (attr == null)
            {
                throw new InvalidOperationException("Cannot find CmdletAttribute");
            }
            return attr.VerbName;
        }

        /// <summary>
        /// Returns only bound parameters whose nearest public instance property carries
        /// FilterParameterAttribute. Keys keep the caller's spelling but look up
        /// case-insensitively, and DateTime values come back in UTC.
        /// </summary>
        public static Dictionary<string, object> GetParameters(PSCmdlet cmdlet)
        {
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var cmdletType = cmdlet.GetType();
            foreach (var parameter in cmdlet.MyInvocation.BoundParameters)
            {
                var param = GetNearestProperty(cmdletType, parameter.Key);
                if (param != null && Attribute.GetCustomAttribute(param, typeof(FilterParameterAttribute)) != null)
                {
                    parameters[parameter.Key] = parameter.Value;
                }
            }
            ToUniversalTime(parameters);
            return parameters;
        }

        public static Dictionary<string, object> GetFilterVariables(PSCmdlet cmdlet)
        {
            var variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            object value;
            // An absent or empty Filter yields an empty dictionary, not null.
            if (!cmdlet.MyInvocation.BoundParameters.TryGetValue("Filter", out value) || string.IsNullOrEmpty(value.ToString()))
            {
                return variables;
            }
            Collection<PSParseError> errors;
            // Parse errors are ignored; whatever tokens were recognised are still scanned.
            var tokens = PSParser.Tokenize(value.ToString(), out errors);
            foreach (var token in tokens)
            {
                // Explicitly excluding $null, $false and $true
                if (token.Type == PSTokenType.Variable && !token.Content.Equals("null", StringComparison.OrdinalIgnoreCase) && !token.Content.Equals("true", StringComparison.OrdinalIgnoreCase) && !token.Content.Equals("false", StringComparison.OrdinalIgnoreCase))
                {
                    // An undefined variable comes back as null and is still recorded under its
                    // key.
                    var variable = UnwrapPSObject(cmdlet.GetVariableValue(token.Content));

                    // Workaround unexpected getting of Object[], but a specific one such as String[]
                    if (variable != null && variable.GetType() == typeof(object[]))
                    {
                        variable = MakeExplicitlyTypedArray((object[])variable);
                    }

                    // This runs after the array retyping, because that step can itself produce a
                    // Guid[] from an object[] of Guids.
                    var guidArr = variable as Guid[];
                    if (guidArr != null)
                    {
                        variable = guidArr.Select(g => g.ToString()).ToArray();
                    }

                    var nullableGuidArr = variable as Guid?[];
                    if (nullableGuidArr != null)
                    {
                        variable = nullableGuidArr.Select(g => g.HasValue ? g.ToString() : null).ToArray();
                    }

                    // Anything the remote side cannot take is sent as its ToString() text, with a
                    // debug message naming the variable and type.
                    if (variable != null && !IsTransferrable(variable))
                    {
                        cmdlet.WriteDebug(String.Format(CultureInfo.InvariantCulture, "Unable to transfer ${0} as type {1}", token.Content, variable.GetType()));
                        variable = variable.ToString();
                    }

                    // Keys carry the sigil, so $since is stored as "$since".
                    variables["$" + token.Content] = variable;
                }
                else if (token.Type == PSTokenType.String)
                {

                    DateTime date;
                    // Parsed with the current culture. Unless the text gives an offset or zone,
                    // the result is not UTC and is converted later as local time.
                    if (DateTime.TryParse(token.Content, out date))
                    {
                        variables["$$date:" + token.Content] = date;
                    }
                }
            }
            ToUniversalTime(variables);
            return variables;
        }

        public static void ToUniversalTime(IDictionary<string, object> values)
        {
            if (values == null)
            {
                return;
            }
            // This iterates a copy so entries can be replaced during the loop. Unspecified kinds
            // are treated as local by ToUniversalTime.
            foreach (var kvp in new Dictionary<string, object>(values))
            {
                var date = kvp.Value as DateTime?;
                if (date != null)
                {
                    if (date.Value.Kind != DateTimeKind.Utc)
                    {
                        values[kvp.Key] = date.Value.ToUniversalTime();
                    }
                }
            }
        }

        // Subsets the properties from the list, creating new instances where necessary.
        // Whilst cloning the each object would be more natural and robust it seems overkill, especially
        // with the potential for circular dependencies.
        public static void SubsetProperties(object[] objects, string[] properties)
        {
            // With no property names the objects are left exactly as they were.
            if (properties == null || properties.Length == 0)
            {
                return;
            }

            var lastType = (Type)null;
            var typeName = string.Empty;
            var typeProperties = new List<PropertyInfo>();

            for (var i = 0; i < objects.Length; i++)
            {
                var obj = objects[i];
                if (obj == null)
                {
                    continue;
                }
                var type = obj.GetType();

                // Assume objects within a batch are of the same type, so only process uncached types
                if (type != lastType)
                {
                    // This builds a type name such as "Ns.Order#Id,Name", using each property's
                    // declared casing in request order. Names with no matching property are
                    // skipped, so no match at all gives "Ns.Order#".
                    var sb = new StringBuilder(type.FullName);
                    sb.Append('#');
                    lastType = type;
                    typeProperties.Clear();
                    foreach (var property in properties)
                    {
                        var propertyInfo = GetNearestProperty(type, property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty | BindingFlags.IgnoreCase);
                        if (propertyInfo != null)
                        {
                            if (typeProperties.Count > 0)
                            {
                                sb.Append(',');
                            }
                            sb.Append(propertyInfo.Name);
                            typeProperties.Add(propertyInfo);
                        }
                    }
                    typeName = sb.ToString();
                }
                // Create our new instance, adding the type name in so the formatter understands it.
                var o = new PSObject(new SubsetOfProperties(obj));
                foreach (var typeProperty in typeProperties)
                {
                    var value = typeProperty.GetValue(obj, null);
                    o.Properties.Add(new PSNoteProperty(typeProperty.Name, value));
                }
                // Inserted first so this name takes precedence over the wrapped object's own type
                // names when a view is chosen.
                o.TypeNames.Insert(0, typeName);
                // Replaces the element in the caller's array in place.
                objects[i] = o;
            }
        }

        private static PropertyInfo GetNearestProperty(this Type type, string name)
        {
            return GetNearestProperty(type, name, BindingFlags.Instance | BindingFlags.Public);
        }

        private static PropertyInfo GetNearestProperty(this Type type, string name, BindingFlags flags)
        {
            // Searching one level at a time lets the most derived declaration win. This avoids
            // AmbiguousMatchException when a derived class hides a base property with new.
            flags = flags | BindingFlags.DeclaredOnly;
            for (; type != null; type = type.BaseType)
            {
                var property = type.GetProperty(name, flags);
                if (property != null)
                {
                    return property;
                }
            }
            return null;
        }

        /// <summary>
        /// The element type comes from the first non-null element, so {1, 2} becomes int[]. An
        /// empty or all-null array becomes string[].
        /// </summary>
        private static Array MakeExplicitlyTypedArray(object[] source)
        {
            // Unwrap any PSObjects
            source = Array.ConvertAll(source, UnwrapPSObject);

            // identify a non-null instance (the first, if there is one) and use it
            // to determine a best effort type to use when constructing a typed array.
            var anInstanceOrEmpty = Array.Find(source, val => val != null) ?? string.Empty;
            try
            {
                var destinationArray = Array.CreateInstance(anInstanceOrEmpty.GetType(), source.Length);
                source.CopyTo(destinationArray, 0);
                return destinationArray;
            }
            // If these exceptions are being thrown then the instance's type isn't the type
            // for all values. One element may be a string, another an int, and yet another
            // a Guid.  Converting all values to their string representations is best.
            catch (ArrayTypeMismatchException)
            {
            }
            catch (InvalidCastException)
            {
            }

            // Mixed elements, e.g. {1, "a"}, fail the copy into int[] and end up as {"1", "a"}.
            return Array.ConvertAll(source, val => (val != null) ? val.ToString() : null);
        }

        private static object UnwrapPSObject(object obj)
        {
            var psObj = obj as PSObject;
            if (psObj != null)
            {
                return psObj.BaseObject;
            }
            return obj;
        }

        /// <summary>
        /// For arrays only the element type is checked. Nullable element types such as int? have
        /// TypeCode.Object and pass only through the DataContract check, so they fail it. Decimal
        /// is not listed, so it goes through the same DataContract check.
        /// </summary>
        private static bool IsTransferrable(object val)
        {
            if (val == null)
            {
                return true;
            }

            var t = val.GetType();
            if (t.IsArray)
            {
                t = t.GetElementType();
            }

            // Enums natural or flag based, Guids and TimeSpans are transferrable
            if (t.IsEnum || t == typeof(Guid) || t == typeof(TimeSpan))
            {
                return true;
            }

            // Otherwise if not a builtin type, then transferrable if its a contract
            switch (Type.GetTypeCode(t))
            {
            case TypeCode.Boolean:
            case TypeCode.Char:
            case TypeCode.SByte:
            case TypeCode.Byte:
            case TypeCode.Int16:
            case TypeCode.UInt16:
            case TypeCode.Int32:
            case TypeCode.UInt32:
            case TypeCode.Int64:
            case TypeCode.UInt64:
            case TypeCode.Single:
            case TypeCode.Double:
            case TypeCode.DateTime:
            case TypeCode.String:
                return true;
            default:
                // Any other type is accepted only if it is itself marked with
                // DataContractAttribute.
                return Attribute.GetCustomAttribute(t, typeof(DataContractAttribute)) != null;
            }
        }
    }

    // Simple marker attribute to mark properties that are applicable to our filtering logic
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class FilterParameterAttribute : Attribute
    {
    }
}
