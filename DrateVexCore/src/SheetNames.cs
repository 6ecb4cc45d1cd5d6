/*
 * Both worksheet names are compile-time constants, so their values are built into each caller.
 */
namespace DrateVex.Core
{
    public class SheetNames
    {
        public const string Main = "evnovo - points&forms";
        public const string Dropdowns = "evnovo - dependent";
    }
}
