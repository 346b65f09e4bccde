using System;
using Licensing;
using Xunit;

namespace Tests
{
    public class LicenseManagerTests
    {
        // The product's key is not in the source: every command stops at its check, builders throw.
        [Fact]
        public void CheckRefusesAndBuildersThrowWithoutTheProductKey()
        {
            Assert.False(LicenseManager.CheckLicense());
            Assert.False(LicenseManager.IsLicensed());
            Assert.Contains("no product public key", Assert.Throws<InvalidOperationException>(() => LicenseManager.RequireLicense()).Message);
        }
    }
}
