/*
 * Checks that each listed module's module.config under site/nordenex/modules loads, names the same
 * module id and assembly as the module class, and that the class is among the types BXReflector
 * finds as children of BXModule. The repository root comes from this source file's compile-time
 * path, and each theory row builds its own config and module instance.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Nordenex.Modules;
using Xunit;

namespace Nordenex.Tests
{
	// Each module joins the site through site/nordenex/modules/<folder>/module.config: the core reads
	// the module's id and assembly from it and finds the module's class among BXModule's children.
	public class ModuleConfigTests
	{
		// tests/Nordenex.Tests/ lies two folders below the repository root.
		private static string RepositoryRoot([CallerFilePath] string thisFile = null)
		{
			// For example, <root>/tests/Nordenex.Tests/ModuleConfigTests.cs loses the file name,
			// then Nordenex.Tests, then tests, leaving <root>.
			return Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(thisFile)));
		}

		/// <summary>
		/// Each folder name goes into the path as written, so on a case-sensitive file system its
		/// case must match the folder on disk.
		/// </summary>
		[Theory]
		[InlineData("Blog", typeof(Nordenex.Blog.BXBlogModule))]
		[InlineData("catalog", typeof(Nordenex.Catalog.BXCatalogModule))]
		[InlineData("Nordenex.CommerceSite", typeof(Nordenex.CommerceSite.BXSaleModule))]
		[InlineData("CommunicationUtility", typeof(Nordenex.CommunicationUtility.BXCommunicationUtilityModule))]
		[InlineData("currency", typeof(Nordenex.Currency.BXCurrencyModule))]
		[InlineData("forum", typeof(Nordenex.Forum.BXForumModule))]
		[InlineData("iblock", typeof(Nordenex.IBlock.BXIBlockModule))]
		[InlineData("sale", typeof(Nordenex.Sale.BXSaleModule))]
		[InlineData("search", typeof(Nordenex.Search.BXSearchModule))]
		[InlineData("Security", typeof(Nordenex.Security.BXSecurityModule))]
		public void ModuleIsFoundFromItsConfig(string folder, Type moduleType)
		{
			BXModuleConfig config = new BXModuleConfig(Path.Combine(RepositoryRoot(), "site/nordenex/modules/" + folder + "/module.config"));
			BXModule module = (BXModule)Activator.CreateInstance(moduleType);
			Assert.True(config.Loaded);
			// The id is read from a fresh instance of the module class, so a config and a class
			// naming different ids fail here.
			Assert.Equal(module.ModuleId, config.ModuleId);
			Assert.Equal(moduleType.Assembly.GetName().Name, config.ModuleAssembly);
			Assert.Contains(moduleType, BXReflector.FindChildTypes(typeof(BXModule)));
		}
	}
}
