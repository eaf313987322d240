/*
 * Passes both constructors straight to JsonEntity and adds no behaviour of its own.
 */
using IxneFenLib;

namespace CyriBex
{
    public abstract class PipeMessage<T> : JsonEntity<T> where T : class, new()
    {
        public PipeMessage() : base() { }        
        public PipeMessage(string asJson) : base(asJson) { }
      
    }
}
