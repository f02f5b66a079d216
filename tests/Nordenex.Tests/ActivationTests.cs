using System;
using Nordenex.Activation;
using Xunit;

namespace Nordenex.Tests
{
	public class ActivationTests : IClassFixture<ActivationTests.Site>
	{
		/// <summary>A site made from site/ and started: the core hands the licence part its hooks.</summary>
		public sealed class Site : InstalledSite
		{
		}

		private readonly Site site;

		public ActivationTests(Site site)
		{
			this.site = site;
		}

		[Fact]
		public void LicenseManagerWithNoLicence()
		{
			string[] seen = site.Host.Run(() =>
			{
				LicenseManager.Refresh();
				string stopped = "no";
				try
				{
					LicenseManager.ActivateRequest(null, null);
				}
				catch (InvalidLicenseException)
				{
					stopped = "stopped";
				}
				return new[] { LicenseManager.IsValid.ToString(), LicenseManager.IsViolating("forum").ToString(), LicenseManager.Check2().ToString(), stopped };
			});

			// No licence file where the core looks for it: every request of the site is stopped.
			Assert.Equal(new[] { "False", "True", "False", "stopped" }, seen);
		}
	}
}
