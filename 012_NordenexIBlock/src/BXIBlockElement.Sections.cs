/*
 * Models the link between an element and the sections it sits in. Each BXInfoBlockElementSection
 * is one row of the b_IBlockElementInSection table, holding a section id and an element id. Its
 * scheme adds a joined Section field that reaches section data through SectionId. The collection
 * type lets callers add links by section id alone and read the linked section ids back as a plain
 * list, and BXIBlockElement exposes it as Sections.
 */
using System.Collections.Generic;
using System.Data;
using Nordenex.DataLayer;

namespace Nordenex.IBlock
{
	public partial class BXIBlockElement
	{
		#region Inner types

		public class BXInfoBlockElementSection : BXLinkedEntity<BXInfoBlockElementSection, BXInfoBlockElementSectionCollection, BXInfoBlockElementSection.Scheme>
		{
			#region Module identification

			/// <summary>
			/// Возвращает строку-идентификатор модуля.
			/// </summary>
			/// <value>Строка-идентификатор модуля.</value>
			/// <remarks>Свойство предназначено для служебного использования.</remarks>
			public override string ModuleId
			{
				get { return "iblock"; }
			}

			/// <summary>
			/// Возвращает строку-идентификатор типа сущности (функционала внутри модуля).
			/// </summary>
			/// <value>Строка-идентификатор типа сущности (функционала внутри модуля).</value>
			/// <remarks>Свойство предназначено для служебного использования.</remarks>
			public override string EntityId
			{
				get { return "InfoBlockElementSection"; }
			}

			#endregion

			#region Constructor

			public BXInfoBlockElementSection() { }

			/// <summary>
			/// ElementId has no public setter, so this constructor fills in only the section side
			/// of the link.
			/// </summary>
			public BXInfoBlockElementSection(int sectionId)
			{
				SectionId = sectionId;
			}

			#endregion Constructor

			#region Public properties

			/// <summary>
			/// Уникальный идентификатор раздела.
			/// </summary>
			public int SectionId
			{
				get { return GetValue<int>("SectionId"); }
				set { SetValue("SectionId", value); }
			}

			/// <summary>
			/// Уникальный идентификатор элемента.
			/// </summary>
			/// <remarks>
			/// Доступно только для чтения.
			/// </remarks>
			public int ElementId
			{
				get { return GetValue<int>("ElementId"); }
			}

			#endregion Public properties

			public class Scheme : BXScheme<BXInfoBlockElementSection.Scheme>
			{
				static Scheme()
				{
					SetTable("b_IBlockElementInSection", "ibeis");

					AddField("SectionId", new BXTableField("SectionId", SqlDbType.Int, false));
					AddField("ElementId", new BXTableField("ElementId", SqlDbType.Int, false));

					// Declares a joined field that matches this table's SectionId against the ID
					// column of the section scheme under the alias ess; the Section property below
					// casts that joined scheme back to the section scheme type.
					AddField("Section", new BXSchemeField("Section", typeof(BXIBlockSection), new BXSchemeField.BXAssignField(SelectField("SectionId"), "ID", "ess", true)));
				}

				/// <summary>
				/// Уникальный идентификатор элемента.
				/// </summary>
				/// <remarks>
				/// Доступно только для чтения.
				/// </remarks>
				public BXSchemeFieldBase ElementId
				{
					get { return GetField("ElementId"); }
				}

				public BXIBlockSection.Scheme Section
				{
					get { return ((BXSchemeField)GetField("Section")).Scheme as BXIBlockSection.Scheme; }
				}
			}
		}

		public class BXInfoBlockElementSectionCollection : BXEntityCollection<BXInfoBlockElementSection, BXInfoBlockElementSectionCollection, BXInfoBlockElementSection.Scheme>
		{
			#region Constructor

			public BXInfoBlockElementSectionCollection() { }

			#endregion Constructor

			#region Public methods

			public void Add(int sectionId)
			{
				Add(new BXInfoBlockElementSection(sectionId));
			}

			/// <summary>
			/// Copies each link's SectionId in enumeration order, so duplicate section ids are
			/// kept; an empty collection yields an empty list, never null.
			/// </summary>
			public List<int> ToList()
			{
				List<int> result = new List<int>();
				if (base.Count > 0)
				{
					foreach (BXInfoBlockElementSection item in this)
						result.Add(item.SectionId);
				}
				return result;
			}

			#endregion Public methods
		}

		#endregion Inner types
	}
}
