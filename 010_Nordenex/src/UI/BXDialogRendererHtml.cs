using System;
using System.Web;

namespace Nordenex.UI
{
    /// <summary>
    /// Визуализатор диалогового окна "HTML-dom" (рендер). Отобржает диалоговое окно с помощью базовых элементов HTML.
    /// </summary>
    public sealed class BXDialogRendererHtml : BXDialogRendererBase
    {
        #region Constructor & Destructor

        /// <summary>
        /// Инициализирует новый экземпляр класса BXDialogRendererHtml.
        /// </summary>
        /// <param name="adapter">Адаптер.</param>
        public BXDialogRendererHtml(BXPageAsDialogBaseAdapter adapter)
            : base(adapter)
        {
        }

        #endregion // Constructor & Destructor

        #region Methods

        /// <summary>
        /// Визуализирует секции.
        /// </summary>
        /// <param name="writer">Объект записи визуализации.</param>
        protected override void RenderSections(System.Web.UI.HtmlTextWriter writer)
        {
            // Sections render in this fixed order; a missing section is skipped.
            this.RenderSection(writer, BXDialogSectionType.Frames);
            this.RenderSection(writer, BXDialogSectionType.Title);
            this.RenderSection(writer, BXDialogSectionType.Description);
            this.RenderSection(writer, BXDialogSectionType.Content);
            this.RenderSection(writer, BXDialogSectionType.ButtonPanel);
        }

        /// <summary>
        /// Визуализирует секцию.
        /// </summary>
        /// <param name="writer">Объект записи визуализации.</param>
        /// <param name="type">Необходимый тип секции.</param>
        private void RenderSection(System.Web.UI.HtmlTextWriter writer, BXDialogSectionType type)
        {
            // обязательно перед визуализацией возьмём адрес данных,
            // чтобы не было нежелательных сюрпризов во время визуализации

            BXDialogData data = this.Data;
            if (data == null)
                throw new InvalidOperationException("Data is not defined!");

            BXDialogSectionData sectionData = data.GetSection(type);
            // A section the dialog does not define is silently left out.
            if (sectionData == null)
                return;

            // визуализируем одну секцию

            if (writer == null)
                throw new ArgumentNullException("writer");

            // Start and end markers are written around each section.
            BXDialogSection section = new BXDialogSection(sectionData)
            {
                RenderStartAndEndMarkers = true
            };

            section.Render(writer);
        }

        #endregion // Methods
    }
}
