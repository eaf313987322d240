/*
 * Splits "Name=json" payloads into a class name and JSON text, and holds map entries that pair a
 * class name with its Type, both taken from the generic argument.
 */
using System;
using IxneFenLib;

namespace CyriBex
{
    public class JsonPayload
    {

        /// <summary>
        /// Splits at every '=' and rejoins everything after the first piece, so "Foo={"a":"x=y"}"
        /// returns "Foo" and appends {"a":"x=y"} to internalJson. Input with no '=' returns null
        /// and leaves internalJson untouched; the result is appended, so pass an empty string.
        /// </summary>
        public static string JsonClassFromPayload(string fromJson, ref string internalJson)
        {
            string retVal = null;
            string[] theArgs = fromJson.Split('=');
            if (1 < theArgs.Length)
            {
                retVal = theArgs[0];
                for (int i = 1; i < theArgs.Length; ++i)
                {
                    internalJson += ((1 < i) ? "=" : string.Empty) + theArgs[i];
                }
            }
            return retVal;
        }
        //=====================================================================
        public class MapEntry
        {
            public string ClassName { get; set; }
            public Type Type { get; set; }
        }
        public class TypedMapEntry<MT> : MapEntry
            where MT : class
        {
            public TypedMapEntry()
            {
                this.ClassName = typeof(MT).Name;
                this.Type = typeof(MT);
            }
            protected MT Creator()
            {
                // The type needs a public parameterless constructor, or Activator throws.
                return Activator.CreateInstance(this.Type) as MT;
            }
        }
        //=====================================================================
    }
}
