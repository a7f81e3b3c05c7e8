// Stand-in for the maker's QuatefenCore library: the document description that a GXK container
// holds (see GXK.cs).
namespace QuatefenCore
{
    public enum GXKFILETYPE { NORMAL }

    public class SecuredDocument
    {
        public GXKFILETYPE Type { get; set; }
        public string Name { get; set; } = "";
    }
}
