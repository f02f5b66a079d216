using System;
using System.Globalization;
using Nordenex.Services.Text;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Custom type "Nordenex.IBlock.SectionId": a link to an info-block section, stored and
	/// edited as its id like "Nordenex.System.Int"; shown as the section's name.
	/// </summary>
	public class BXCustomTypeIBlockSectionId : BXCustomTypeInt
	{
		public override string TypeName
		{
			get { return "Nordenex.IBlock.SectionId"; }
		}

		public override BXCustomTypePublicView CreatePublicView()
		{
			return new PublicView();
		}

		/// <summary>
		/// An id with no section shows as the number.
		/// </summary>
		private sealed class PublicView : BXCustomTypeTextPublicView
		{
			protected override string FormatValue(object value)
			{
				int id = Convert.ToInt32(value, CultureInfo.InvariantCulture);
				BXIBlockSection section = BXIBlockSection.GetById(id, BXTextEncoder.EmptyTextEncoder);
				return section != null ? section.Name : id.ToString(CultureInfo.InvariantCulture);
			}
		}
	}
}
