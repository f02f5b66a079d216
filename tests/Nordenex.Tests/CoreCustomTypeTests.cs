using System;
using System.Data;
using System.Globalization;
using System.Threading;
using System.Web;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// The core's custom field types ("Nordenex.System.*"): how their values are stored and what
	/// their editors make of a post.
	/// </summary>
	public class CoreCustomTypeTests
	{
		// Runs the type's public editor on a posted form, as a filter or grid row does, and
		// returns what it stored.
		private static BXCustomProperty Post(string typeId, bool multiple, string body)
		{
			BXCustomField field = new BXCustomField("tests", "F", typeId);
			field.Multiple = multiple;
			BXCustomTypePublicEdit editor = BXCustomTypeManager.GetCustomType(typeId).CreatePublicEditor();
			editor.Init(field);
			BXCustomPropertyCollection storage = new BXCustomPropertyCollection();
			HttpContext.Current = new HttpContext(new SecurityTests.PostRequest("application/x-www-form-urlencoded", body));
			try
			{
				editor.DoSave("f", storage, null);
			}
			finally
			{
				HttpContext.Current = null;
			}
			return storage["F"];
		}

		[Fact]
		public void PostedTextBecomesValuesOfTheFieldsType()
		{
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			try
			{
				Assert.Equal(42, Post("Nordenex.System.Int", false, "f=42").Value);
				Assert.Equal(2.5, Post("Nordenex.System.Double", false, "f=2.5").Value);
				// A field without "showTime" keeps the date only.
				Assert.Equal(new DateTime(2024, 3, 5), Post("Nordenex.System.DateTime", false, "f=2024-03-05+14%3A30").Value);

				// A number that does not read is left out.
				Assert.False(Post("Nordenex.System.Int", false, "f=4x").HasValues);

				// Several rows post under one name; the blank row adds nothing.
				BXCustomProperty rows = Post("Nordenex.System.Text", true, "f=a&f=+&f=b");
				Assert.True(rows.IsMultiple);
				Assert.Equal(new object[] { "a", "b" }, rows.Values.ToArray());
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		[Fact]
		public void CheckBoxStoresYesOrNo()
		{
			Assert.Equal(true, Post("Nordenex.System.Boolean", false, "f=Y").Value);
			// An unchecked box is not posted at all.
			Assert.Equal(false, Post("Nordenex.System.Boolean", false, "other=1").Value);
		}

		// Stored file ids are compared as ints to find the files a save drops, and order export
		// reads enumeration values as ints.
		[Fact]
		public void ItemAndFileIdsAreStoredAsInts()
		{
			Assert.Equal(new object[] { 3, 5 }, Post("Nordenex.System.Enumeration", true, "f=3&f=5").Values.ToArray());
			Assert.Null(Post("Nordenex.System.Enumeration", false, "f=").Value);

			BXCustomProperty files = Post("Nordenex.System.File", true, "f%24keep=7&f%24keep=9&f%24keep=7");
			Assert.True(files.IsFile);
			Assert.Equal(new object[] { 7, 9 }, files.Values.ToArray());
		}
	}
}
