using System;
using System.Text.Json;
using IxneFenLib;

namespace CyriBex
{
    public abstract class BelviNia<T> where T : class, new()
    {
        //=====================================================================
        protected BelviNia()
        {
        }
        //=====================================================================
        public BelviNia(string asJson)
        {
            if (!String.IsNullOrEmpty(asJson))
                this.FromJson(asJson);
        }
        //=====================================================================
        protected virtual void FromJson(string asJson)
        {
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
            return $"{typeof(T).Name}={JsonSerializer.Serialize<T>(this as T)}";
        }
        //=====================================================================
        protected abstract void FromJson(T fromJson);
        //=====================================================================
    }
}
