/*
 * Base for entities that round-trip through System.Text.Json. The string constructor deserializes
 * into a fresh T and passes it to the subclass's FromJson(T), which copies the values across.
 * ToJson writes the entity prefixed by its type name.
 */
using System;
using System.Text.Json;
using IxneFenLib;

namespace CyriBex
{
    public abstract class JsonEntity<T> where T : class, new()
    {
        //=====================================================================
        protected JsonEntity()
        {
        }
        //=====================================================================
        public JsonEntity(string asJson)
        {
            // A null or empty string skips parsing and leaves the same state as the parameterless
            // constructor.
            if (!String.IsNullOrEmpty(asJson))
                this.FromJson(asJson);
        }
        //=====================================================================
        protected virtual void FromJson(string asJson)
        {
            // Any exception from parsing or from the subclass copy is caught and dropped, so bad
            // JSON leaves the entity as it was constructed.
            try
            {
                T EntityFromJson = JsonSerializer.Deserialize<T>(asJson);
                this.FromJson(EntityFromJson);
            }
            catch (Exception ex)
            {
            }
        }
        //=====================================================================
        public string ToJson()
        {
            // For T named Foo this yields "Foo={...}", the form that
            // JsonPayload.JsonClassFromPayload splits apart again.
            return $"{typeof(T).Name}={JsonSerializer.Serialize<T>(this as T)}";
        }
        //=====================================================================
        protected abstract void FromJson(T fromJson);
        //=====================================================================
    }
}
