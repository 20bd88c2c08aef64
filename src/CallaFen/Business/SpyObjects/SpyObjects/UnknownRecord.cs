/*
 * Placeholder for unrecognised chunks; its Write writes nothing, so such chunks leave no output.
 */
using System.IO;
using CallaFen.Business.Interfaces;

namespace CallaFen.Business.SpyObjects.SpyObjects
{
    public class UnknownRecord : SpyRecord
    {
        public override void Write(BinaryWriter writer, ISpyCallbackFunction function)
        {
            
        }
    }
}
