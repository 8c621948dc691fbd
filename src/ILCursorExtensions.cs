using MonoMod.Cil;
using Mono.Cecil.Cil;

namespace BriviTo.CoolerMultiplayer
{
    internal static class ILCursorExtensions
    {
        // Turn the instruction the cursor sits on into a no-op and step past it.
        internal static void NopNext(this ILCursor cursor)
        {
            // Keeps the instruction in place so branch targets that point to it still resolve.
            cursor.Next.OpCode = OpCodes.Nop;
            cursor.Next.Operand = null;
            cursor.Index++;
        }
    }
}
