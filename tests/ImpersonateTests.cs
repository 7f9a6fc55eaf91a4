/*
 * Checks that Impersonate switches the current Windows identity to the named local account between
 * Start and Stop and restores the caller's afterwards, and that Start returns false for an account
 * that doesn't exist.
 */
using System.Security.Principal;
using Xunit;

namespace RalroTra.Tests
{
    public class ImpersonateTests
    {
        [Fact]
        public void StartRunsAsTheUserUntilStop()
        {
            string me = WindowsIdentity.GetCurrent().Name;
            Impersonate impersonate = new Impersonate("nobody", ".", "secret");
            Assert.True(impersonate.Start());
            try
            {
                Assert.Equal("nobody", WindowsIdentity.GetCurrent().Name);
            }
            finally
            {
                impersonate.Stop();
            }
            Assert.Equal(me, WindowsIdentity.GetCurrent().Name);
            Assert.False(new Impersonate("no-such-user", ".", "secret").Start());
        }
    }
}
