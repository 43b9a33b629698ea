/*
 * Wraps a JsonElement with Try-style readers that return false and set a default out value when a
 * property is absent, so callers can read nested JSON without exceptions for missing keys.
 */
using System;
using System.Text.Json;

namespace AllaTor.Util
{
    partial class JsonElementHelper
    {
        public JsonElementHelper(JsonElement jsonElement)
        {
            _jsonElement = jsonElement;
        }

        /// <summary>
        /// Uses JsonElement.ToString, so a number or bool property yields its JSON text instead of
        /// failing; a missing property gives an empty string.
        /// </summary>
        public bool GetPropertyString(string propertyName, out string outValue)
        {
            if (_jsonElement.TryGetProperty(propertyName, out JsonElement value))
            {
                outValue = value.ToString();
                return true;
            }
            else
            {
                outValue = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Returns a helper over the nested element, or null with false when the property is
        /// missing.
        /// </summary>
        public bool TryGetHelper(string propertyName, out JsonElementHelper? jsonElementHelper)
        {
            bool result = _jsonElement.TryGetProperty(propertyName, out JsonElement outValue);
            if (result)
            {
                jsonElementHelper = new JsonElementHelper(outValue);
                return true;
            }
            jsonElementHelper = null;
            return false;
        }

        public bool TryGetElement(string propertyName, out JsonElement element)
        {
            return _jsonElement.TryGetProperty(propertyName, out element);
        }

        /// <summary>
        /// T needs a parameterless constructor; new T() is passed on as the default value.
        /// </summary>
        public bool GetProperty<T>(string propertyName, out T outValue) where T : new()
        {
            return GetProperty(propertyName, out outValue, new T());
        }

        /// <summary>
        /// A missing or unparseable value leaves outValue as the default DateTime and returns
        /// false; parsing uses the current culture because the provider is null.
        /// </summary>
        public bool GetPropertyUtc(string propertyName, out DateTime outValue)
        {
            outValue = new DateTime();
            if (GetPropertyString(propertyName, out string strDateTime) &&
                DateTime.TryParse(strDateTime, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime dateTime))
            {
                // A time with a UTC or offset marker is converted to UTC; one without is taken as
                // UTC as it stands, not shifted.
                outValue = new DateTime(dateTime.Ticks, DateTimeKind.Utc);
                return true;
            }
            return false;
        }

        private JsonElement _jsonElement;
    }
}
