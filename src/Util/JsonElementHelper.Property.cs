using System.Globalization;

namespace AllaTor.Util
{
    partial class JsonElementHelper
    {
        /// <summary>
        /// True and the parsed value when the property is there and parses (a JSON string or raw
        /// number text), else false and the fallback.
        /// </summary>
        public bool GetProperty<T>(string propertyName, out T outValue, T fallback)
        {
            if (GetPropertyString(propertyName, out string text))
            {
                try
                {
                    outValue = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                    return true;
                }
                catch (Exception)
                {
                }
            }
            outValue = fallback;
            return false;
        }
    }
}
