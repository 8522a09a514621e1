/*
 * Defines the request and error types for a multi-client WebSocket server. A request carries a
 * name, an optional id, a Data payload kept as a Json.NET token, and a case-insensitive parameter
 * dictionary. The GetData helpers convert that token on demand. The parameter readers come in
 * three tiers per type: Try returns false, Get falls back to a default, and GetRequired throws a
 * WebSocketMultiServerException tagged MissingArgument. Constructing that exception already writes
 * a warning through Tracer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Zalbevan;
using Newtonsoft.Json.Linq;


namespace EvteFen
{
    // *****************************************************************************

    public class WebSocketMultiServerException : Exception
    {
        public int ErrorCode { get; set; } = -1;    // default, unknown

        /// <summary>
        /// ErrorCode stores the integer value of errorCode, which defaults to UnknownError.
        /// </summary>
        public WebSocketMultiServerException(string errorMessage, ZalbevanErrorCodes errorCode = ZalbevanErrorCodes.UnknownError)
            : base(errorMessage)
        {
            this.ErrorCode = (int)errorCode;
            // The warning is written at construction, whether or not the instance is ever thrown.
            Tracer.Warning(String.Format("WebSocketMultiServerException: #{0}, {1}: {2}", ErrorCode, errorCode, errorMessage));
        }
    }

    // *****************************************************************************

    public class WebSocketMultiServerRequest
    {
        /// <summary>
        /// Local-time ticks, in 100-nanosecond units, taken when the request object is created.
        /// </summary>
        public long CreatedTicks { get; set; } = DateTime.Now.Ticks;
        public int Id { get; set; }                                           // optional identifier

        public string Name { get; set; }

        public object Data { get; set; }                                      // optional data, any type (string, string[], primitives, objects)

        /// <summary>
        /// These helpers return null rather than throwing when Data holds a different kind of
        /// value. For example, a JArray gives null from GetDataAsString, and a string gives null
        /// from GetDataAsStringArray.
        /// </summary>
        public string GetDataAsString() => (Data as string);
        public string[] GetDataAsStringArray() => (Data as JArray)?.ToObject<string[]>();
        public T[] GetDataAsArray<T>() => (Data as JArray)?.ToObject<T[]>();
        public Dictionary<string, string> GetDataAsStringDictionary() => (Data as JObject)?.ToObject<Dictionary<string, string>>();
        public T GetDataAsObject<T>()
        {
            // Only a JObject payload can be converted. Any other payload, or a conversion that
            // yields null, falls through to the exception.
            switch (Data)
            {
                case JObject jObject:
                    T result = jObject.ToObject<T>();
                    if (result != null)
                    {
                        return result;
                    }
                    break;
            }
            throw new WebSocketMultiServerException("Request data object can't be deserialized to type " + typeof(T).Name + ".");
        }

        /// <summary>
        /// Keys ignore case, so "Mode" and "mode" address the same entry.
        /// </summary>
        public Dictionary<string, string> Parameters { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);   // optional parameters

        #region Helper methods to simplify reading typed parameters

        /// <summary>
        /// A present key succeeds even when its value is empty or null. The other typed readers
        /// build on this method, so a missing parameter is traced here first.
        /// </summary>
        public bool TryGetParameterString(string parameterName, out string value)
        {
            if (this.Parameters.ContainsKey(parameterName))
            {
                string valueString = this.Parameters[parameterName];
                {
                    value = valueString;
                    return true;
                }
            }
            else
            {
                Tracer.Trace("request did not specify required parameter " + parameterName + ".");
            }
            value = null;
            return false; // not found;
        }


        public string GetParameterString(string parameterName, string defaultValue = null)
        {
            return this.TryGetParameterString(parameterName, out var result) ? result : defaultValue;
        }
        public string GetRequiredParameterString(string parameterName)
        {
            if (!this.TryGetParameterString(parameterName, out var result)) throw this.GetParameterException(parameterName);
            return result;
        }

        /// <summary>
        /// Both a missing value and a non-numeric value leave value at -1.
        /// </summary>
        public bool TryGetParameterInt32(string parameterName, out int value)
        {
            if (this.TryGetParameterString(parameterName, out var valueString))
            {
                if (valueString.TryParseInt(out value))
                {
                    return true;
                }
                else
                {
                    Tracer.Warning("request did not specify valid Int32 value for required parameter " + parameterName + ": " + valueString + ".");
                }
            }
            value = -1;
            return false;
        }
        /// <summary>
        /// A stored "-1" looks the same as a missing parameter here; TryGetParameterInt32 tells the
        /// two apart.
        /// </summary>
        public int GetParameterInt32(string parameterName, int defaultValue = -1)
        {
            return this.TryGetParameterInt32(parameterName, out var result) ? result : defaultValue;
        }
        public int GetRequiredParameterInt32(string parameterName)
        {
            if (!this.TryGetParameterInt32(parameterName, out var result)) throw this.GetParameterException(parameterName);
            return result;
        }

        /// <summary>
        /// On any failure, value is false, the same as a valid "false" parameter.
        /// </summary>
        public bool TryGetParameterBoolean(string parameterName, out bool value)
        {
            if (this.TryGetParameterString(parameterName, out var valueString))
            {
                if (valueString.TryParseBool(out value))
                {
                    return true;
                }
                else
                {
                    Tracer.Warning("request did not specify valid Boolean value for required parameter " + parameterName + ": " + valueString + ".");
                }
            }
            value = false;
            return false;
        }
        public bool GetParameterBoolean(string parameterName, bool defaultValue = false)
        {
            return this.TryGetParameterBoolean(parameterName, out var result) ? result : defaultValue;
        }
        public bool GetRequiredParameterBoolean(string parameterName)
        {
            if (!this.TryGetParameterBoolean(parameterName, out var result)) throw this.GetParameterException(parameterName);
            return result;
        }

        /// <summary>
        /// Enum.TryParse ignores case and also accepts numeric strings. For example, "5" succeeds
        /// even when no member has that value.
        /// </summary>
        public bool TryGetParameterEnum<T>(string parameterName, out T value) where T : struct, IConvertible
        {
            if (this.TryGetParameterString(parameterName, out var valueString))
            {
                if (Enum.TryParse<T>(valueString, ignoreCase: true, out value))
                {
                    return true;
                }
                else
                {
                    Tracer.Warning("request did not specify valid Enum value for required parameter " + parameterName + ": " + valueString + ".");
                }
            }
            value = default;
            return false;
        }
        /// <summary>
        /// The default of default(T) is the enum's zero value.
        /// </summary>
        public T GetParameterEnum<T>(string parameterName, T defaultValue = default) where T : struct, IConvertible
        {
            return this.TryGetParameterEnum<T>(parameterName, out var result) ? result : defaultValue;
        }
        public T GetRequiredParameterEnum<T>(string parameterName) where T : struct, IConvertible
        {
            if (!this.TryGetParameterEnum<T>(parameterName, out var result)) throw this.GetParameterException(parameterName);
            return result;
        }
        /// <summary>
        /// Only builds the exception; callers throw it. Building it already logs the warning.
        /// </summary>
        private Exception GetParameterException(string parameterName) => new WebSocketMultiServerException("Required request parameter " + parameterName + " not found or empty.", ZalbevanErrorCodes.MissingArgument);

        #endregion
    }
}
