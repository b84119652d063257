// Stand-in for the missing framework: account management. There is no login here; Initialize only
// notes that accounts are not checked.
using Torrozo.Core.RT.Log;

namespace MECF.Framework.Common.Account
{
    public class AccountExManager
    {
        public void Initialize(bool enableService)
        {
            LOG.Write("AccountExManager: no account management in this build, every user is accepted", 2);
        }
    }
}
