using System;
using System.Collections.Generic;

namespace Nordenex.UI
{
	/// <summary>
	/// <para>Данные диалога: набор секций, не более одной секции каждого типа.</para>
	/// <seealso cref="BXDialogSectionData" />
	/// </summary>
	public class BXDialogData
	{
		private Dictionary<BXDialogSectionType, BXDialogSectionData> _sections = new Dictionary<BXDialogSectionType, BXDialogSectionData>();

		/// <summary>
		/// <para>Истина, если в диалоге есть хотя бы одна секция.</para>
		/// </summary>
		public bool HasSections
		{
			get { return this._sections.Count > 0; }
		}

		/// <summary>
		/// <para>Создает новую секцию заданного типа; прежняя секция этого типа заменяется.</para>
		/// </summary>
		public BXDialogSectionData CreateSection(BXDialogSectionType type)
		{
			if (type == BXDialogSectionType.Undefined)
				throw new ArgumentException("Section type is not defined!", "type");

			BXDialogSectionData section = new BXDialogSectionData(type);
			this._sections[type] = section;
			return section;
		}

		/// <summary>
		/// <para>Возвращает секцию заданного типа, создавая ее при отсутствии.</para>
		/// </summary>
		public BXDialogSectionData CreateSectionIfNeed(BXDialogSectionType type)
		{
			BXDialogSectionData section = this.GetSection(type);
			return section ?? this.CreateSection(type);
		}

		/// <summary>
		/// <para>Возвращает секцию заданного типа или null.</para>
		/// </summary>
		public BXDialogSectionData GetSection(BXDialogSectionType type)
		{
			BXDialogSectionData section;
			return this._sections.TryGetValue(type, out section) ? section : null;
		}
	}
}
