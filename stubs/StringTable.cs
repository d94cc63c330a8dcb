// Stand-in for the plug-in's hidden string table: only the entries that src/ calls, each answering with its
// own name (Text55() gives "Text55"). The real strings are not here.
using System.Runtime.CompilerServices;

namespace App.Strings
{
    public static class StringTable
    {
        static string Name([CallerMemberName] string name = null) => name;

        public static string Text1() => Name();
        public static string Text23() => Name();
        public static string Text39() => Name();
        public static string Text55() => Name();
        public static string Text56() => Name();
        public static string Text57() => Name();
        public static string Text79() => Name();
        public static string Text81() => Name();
        public static string Text82() => Name();
        public static string Text83() => Name();
        public static string Text84() => Name();
        public static string Text85() => Name();
        public static string Text86() => Name();
        public static string Text99() => Name();
        public static string Text110() => Name();
        public static string Text111() => Name();
        public static string Text112() => Name();
        public static string Text113() => Name();
        public static string Text114() => Name();
        public static string Text125() => Name();
        public static string Text130() => Name();
        public static string Text136() => Name();
        public static string Text138() => Name();
        public static string Text139() => Name();
        public static string Text140() => Name();
        public static string Text141() => Name();
        public static string Text142() => Name();
        public static string Text143() => Name();
        public static string Text144() => Name();
        public static string Text145() => Name();
        public static string Text146() => Name();
        public static string Text147() => Name();
        public static string Text148() => Name();
        public static string Text149() => Name();
        public static string Text150() => Name();
        public static string Text151() => Name();
        public static string Text152() => Name();
        public static string Text153() => Name();
        public static string Text154() => Name();
        public static string Text155() => Name();
        public static string Text156() => Name();
        public static string Text157() => Name();
        public static string Text158() => Name();
        public static string Text159() => Name();
        public static string Text160() => Name();
        public static string Text161() => Name();
        public static string Text162() => Name();
        public static string Text163() => Name();
        public static string Text164() => Name();
        public static string Text165() => Name();
        public static string Text166() => Name();
    }
}
