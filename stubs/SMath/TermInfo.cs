// Stand-in for the host program that loads this library: only the type that Manager.TermInfos holds.
namespace SMath.Manager
{
    public class TermInfo
    {
    }
}
