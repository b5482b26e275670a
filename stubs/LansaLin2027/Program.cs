// Stand-in for the LansaLin2027 desktop client: it starts and exits.
namespace LansaLin.Client {
    internal static class Program {
        private static int Main() { return 0; }
    }
}
