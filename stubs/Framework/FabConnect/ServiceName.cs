// Stand-in for the missing SECS/GEM library (FabConnect): the SecsGemServiceName namespace that
// the application imports; it names the GEM service and its log files.
namespace SecsGemServiceName
{
    internal static class GemServiceName
    {
        public const string Name = "FabConnect";
    }
}
