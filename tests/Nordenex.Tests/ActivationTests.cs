using System;
using Nordenex.Activation;
using Xunit;

namespace Nordenex.Tests
{
	public class ActivationTests
	{
		[Fact]
		public void LicenseManagerWithNoLicence()
		{
			LicenseDelegates.al = () => null;
			LicenseDelegates.am = (module, name) => "licence message";
			LicenseDelegates.an = () => new[] { "forum", "blog" };
			LicenseDelegates.ao = () => false;
			LicenseManager.Refresh();

			Assert.False(LicenseManager.IsValid);
			Assert.True(LicenseManager.IsViolating("forum"));
			Assert.False(LicenseManager.Check2());
			Assert.Equal("licence message", LicenseManager.SmallMessage());
			// Every request of a site without a licence is stopped.
			Assert.Throws<InvalidLicenseException>(() => LicenseManager.ActivateRequest(null, null));
		}
	}
}
