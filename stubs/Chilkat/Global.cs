// Stand-in for Chilkat's Global: the stand-in needs no unlocking and accepts no code.
namespace Chilkat
{
    public class Global
    {
        public bool UnlockBundle(string unlockCode)
        {
            return false;
        }
    }
}
