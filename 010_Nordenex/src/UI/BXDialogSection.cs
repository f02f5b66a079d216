using System;
using System.Collections.Generic;

using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// <para>Представляет секцию диалога.</para>
	/// <seealso cref="BXDialogSectionData" />
	/// </summary>
	public class BXDialogSection
	{
		#region Fields
		/// <summary>
		/// Null until assigned through the constructor or Data. Render throws while it stays null,
		/// and SectionType reports Undefined.
		/// </summary>
		private BXDialogSectionData _data;
		/// <summary>
		/// Both flags default to true, so the parameterless Render writes the markers and the
		/// wrapping div unless a caller turns them off.
		/// </summary>
		private bool _renderStartAndEndMarkers = true;
		private bool _renderContainer = true;
		#endregion
		#region Constructors
		/// <summary>
		/// <para>Инициализирует новый экземпляр класса BXDialogSection.</para>
		/// </summary>
		public BXDialogSection()
		{

		}
		/// <summary>
		/// <para>Инициализирует новый экземпляр класса BXDialogSection.</para>
		/// </summary>
		/// <param name="data">
		/// <para>Данные секции.</para>
		/// </param>
		public BXDialogSection(BXDialogSectionData data)
		{
			this._data = data;
		}
		#endregion
		#region Properties
		/// <summary>
		/// <para>Получает или задает данные секции.</para>
		/// </summary>
		public BXDialogSectionData Data
		{
			get { return this._data; }
			set { this._data = value; }
		}
		/// <summary>
		/// <para>Получает тип секции.</para>
		/// </summary>
		public BXDialogSectionType SectionType
		{
			get
			{
				// A section without data reports Undefined instead of throwing, so callers can
				// inspect the type before data is assigned.
				if (this._data == null)
				{
					return BXDialogSectionType.Undefined;
				}
				return this._data.Type;
			}
		}
		/// <summary>
		/// <para>Получить имя контейнера для типа секции.</para>
		/// </summary>
		/// <param name="type">
		/// <para>Тип секции.</para>
		/// </param>
		public static string GetContainerIdByType(BXDialogSectionType type)
		{
			// Each section type maps to one fixed element id. Client script that looks these ids
			// up must change together with this table.
			switch (type)
			{
				case BXDialogSectionType.Title:
					return "bx_dialog_title_container";
				case BXDialogSectionType.Description:
					return "bx_dialog_description_container";
				case BXDialogSectionType.Content:
					return "bx_dialog_content_container";
				case BXDialogSectionType.ButtonPanel:
					return "bx_dialog_button_panel_container";
				case BXDialogSectionType.Frames:
					return "bx_dialog_frame_container";
				default:
					// Undefined and any other unmapped value end up here. A section can only get a
					// container when its data has one of the five listed types.
					throw new InvalidOperationException(string.Format("Unknown section type in current context: '{0}'!", Enum.GetName(typeof(BXDialogSectionType), type)));
			}
		}
		/// <summary>
		/// <para>Получает или задает флаг, указывающий на необходимость выводить маркеры начала и конца секции.</para>
		/// </summary>
		public bool RenderStartAndEndMarkers
		{
			get { return this._renderStartAndEndMarkers; }
			set { this._renderStartAndEndMarkers = value; }
		}
		/// <summary>
		/// <para>Получает или задает флаг, указывающий на необходимость выводить контейнер (div) секции.</para>
		/// </summary>
		public bool RenderContainer
		{
			get { return this._renderContainer; }
			set { this._renderContainer = value; }
		}
		#endregion
		#region Rendering
		/// <summary>
		/// <para>Вывести содержимое секции на клиент.</para>
		/// </summary>
		/// <param name="writer">
		/// <para>Объект, в который производится вывод.</para>
		/// </param>
		/// <exception cref="System.ArgumentNullException">
		/// <para>
		///		Параметр <paramref name="writer"/> имеет значение <see langword="null"/>.
		///	</para>
		/// </exception>
		/// <exception cref="System.InvalidOperationException">
		///		<para>Свойство <see cref="BXDialogSection.Data">Data</see> имеет значение <see langword="null"/>.</para>
		/// </exception>
		public void Render(HtmlTextWriter writer)
		{
			this.Render(writer, this.RenderStartAndEndMarkers, this.RenderContainer);
		}
		/// <summary>
		/// <para>Вывести содержимое секции на клиент с заданными параметрами.</para>
		/// </summary>
		/// <param name="writer">
		/// <para>Объект, в который производится вывод.</para>
		/// </param>
		/// <param name="renderStartAndEndMarkers">
		///		<para>Вывести маркеры начала и конца секции.</para>
		/// </param>
		/// /// <param name="renderContainer">
		///		<para>Вывести контейнер (div) секции.</para>
		///	</param>
		/// <exception cref="System.ArgumentNullException">
		/// <para>
		///		Параметр <paramref name="writer"/> имеет значение <see langword="null"/>.
		///	</para>
		/// </exception>
		/// <exception cref="System.InvalidOperationException">
		///		<para>Свойство <see cref="BXDialogSection.Data">Data</see> имеет значение <see langword="null"/>.</para>
		/// </exception>
		public void Render(HtmlTextWriter writer, bool renderStartAndEndMarkers, bool renderContainer)
		{
			// Both checks run before anything is written, so a failed call leaves the writer
			// untouched.
			if (writer == null)
			{
				throw new ArgumentNullException("writer");
			}
			if (this._data == null)
			{
				throw new InvalidOperationException("Data is not assigned!");
			}

			// The begin and end markers are written as a pair, controlled by the same flag, so the
			// output stays balanced.
			if (renderStartAndEndMarkers)
			{
				writer.WriteLine("<!-- section start -->");
			}
			string containerId;
			// The container div is opened here and closed after the items, so every item is
			// rendered inside it.
			if (renderContainer)
			{
				containerId = BXDialogSection.GetContainerIdByType(this.SectionType);
				writer.AddAttribute(HtmlTextWriterAttribute.Id, containerId);
				writer.RenderBeginTag(HtmlTextWriterTag.Div);
			}

			// A null list is treated as empty. The section then renders only its markers and
			// container, if those are enabled.
			IList<BXDialogDataItemBase> items = this._data.PrepareItemsForRendering();
			int itemsCount = items == null ? 0 : items.Count;
			for (var index = 0; index < itemsCount; index++)
			{
				BXDialogDataItemBase item = items[index];
				// Null entries are skipped rather than rendered, so a list with gaps does not
				// fail.
				if(item != null)
				{
					item.Render(writer);
                }
			}

			// Closes the div opened above. It uses the same flag, so a tag is only closed if it
			// was opened.
			if (renderContainer)
			{
				writer.RenderEndTag();
			}
			if (renderStartAndEndMarkers)
			{
				writer.WriteLine("<!-- section end -->");
			}
		}
		#endregion
	}
}
