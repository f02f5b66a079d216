using System;
using System.Globalization;
using Nordenex.Services.Text;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Custom type "Nordenex.IBlock.ElementId": a link to an info-block element, stored and
	/// edited as its id like "Nordenex.System.Int"; shown as the element's name.
	/// </summary>
	public class BXCustomTypeIBlockElementId : BXCustomTypeInt
	{
		public override string TypeName
		{
			get { return "Nordenex.IBlock.ElementId"; }
		}

		public override BXCustomTypePublicView CreatePublicView()
		{
			return new PublicView();
		}

		/// <summary>
		/// An id with no element shows as the number.
		/// </summary>
		private sealed class PublicView : BXCustomTypeTextPublicView
		{
			protected override string FormatValue(object value)
			{
				int id = Convert.ToInt32(value, CultureInfo.InvariantCulture);
				BXIBlockElement element = BXIBlockElement.GetById(id, BXTextEncoder.EmptyTextEncoder);
				return element != null ? element.Name : id.ToString(CultureInfo.InvariantCulture);
			}
		}
	}
}
