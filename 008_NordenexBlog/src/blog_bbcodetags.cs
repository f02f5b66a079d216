using System;
using System.Web;
using Nordenex.CommunicationUtility;
using Nordenex.Services.Text;
using System.IO;

namespace Nordenex.Blog
{
    /// <summary>
    /// Провайдер предварительного просмотра.
    /// </summary>
    public class BXBlogCutTagProcessor : BXBBCodeTagProcessor
    {
        #region Context

        /// <summary>
        /// Represents provider's context data.
        /// </summary>
        class Data
        {
            /// <summary>
            /// Show document instead of preview.
            /// </summary>
            public bool HideCut = false;

            /// <summary>
            /// Occurs when preview section starts.
            /// </summary>
            public event EventHandler<BXBlogCutTagEventArgs> RenderBeginCut;

            /// <summary>
            /// Occurs when preview section ends.
            /// </summary>
            public event EventHandler<BXBlogCutTagEventArgs> RenderEndCut;

            /// <summary>
            /// Occurs when a portion of document has been hidden by cut.
            /// </summary>
            public event EventHandler<BXBlogCutTagEventArgs> RenderHideCut;

            /// <summary>
            /// Calls "rendor begin" event handler.
            /// </summary>
            /// <param name="sender">Event sender.</param>
            /// <param name="args">Event data.</param>
            public void DoRenderBeginCut(object sender, BXBlogCutTagEventArgs args)
            {
                if (RenderBeginCut != null)
                    RenderBeginCut(this, args);
            }

            /// <summary>
            /// Calls "render end" event handler.
            /// </summary>
            /// <param name="sender">Event sender.</param>
            /// <param name="args">Event data.</param>
            public void DoRenderEndCut(object sender, BXBlogCutTagEventArgs args)
            {
                if (RenderEndCut != null)
                    RenderEndCut(this, args);
            }

            /// <summary>
            /// Calls "render hide" event handler.
            /// </summary>
            /// <param name="sender">Event sender.</param>
            /// <param name="args">Event data.</param>
            public void DoRenderHideCut(object sender, BXBlogCutTagEventArgs args)
            {
                if (RenderHideCut != null)
                    RenderHideCut(this, args);
            }
        }
        #endregion

        /// <summary>
        /// Gets and sets hide cut mode.
        /// </summary>
        public bool HideCut
        {
            get { return data.HideCut; }
            set { data.HideCut = value; }
        }

        /// <summary>
        /// Data is shared by every processor made through Produce, so HideCut and the event
        /// subscriptions apply across all of them.
        /// </summary>
        Data data;
        string option;

        /// <summary>
        /// Initializes a new instance of the <see cref="BXBlogCutTagProcessor"/> class.
        /// </summary>
        public BXBlogCutTagProcessor()
        {
            data = new Data();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BXBlogCutTagProcessor"/> class.
        /// </summary>
        private BXBlogCutTagProcessor(Data data)
        {
            this.data = data;
        }

        /// <summary>
        /// Produces a new and cloned object.
        /// </summary>
        public override BXBBCodeTagProcessor Produce()
        {
            // The clone reuses the same Data instance rather than copying it, so state set on the
            // original is seen by the clone.
            return new BXBlogCutTagProcessor(data);
        }

        /// <summary>
        /// Opens the tag.
        /// </summary>
        /// <param name="tagNameLowerCase">Tag name in lower case.</param>
        /// <param name="level">Decimal tag level. The top tag always has level 1. All subtags of the level one have level 2 and so on.</param>
        /// <param name="option">Option of the tag.</param>
        /// <returns>Content mode.</returns>
        public override BXBBCodeContentMode Open(string tagNameLowerCase, Int32 level, String option)
        {
            // The option is kept per instance until Close, which is why each tag needs its own
            // produced processor.
            this.option = option;
            return BXBBCodeContentMode.Special;
        }

        /// <summary>
        /// Closes the tag.
        /// </summary>
        /// <param name="tagNameLowerCase">Tag name in lower case.</param>
        /// <param name="level">Decimal tag level. The top tag always has level 1. All subtags of the level one have level 2 and so on.</param>
        /// <param name="content">Tag content.</param>
        /// <param name="start">Zero based <paramref name="content"/> position where content starts for the tag (including its subtags).</param>
        /// <param name="length">Length of the content (including tags).</param>
        public override void Close(string tagNameLowerCase, Int32 level, string content, int start, int length)
        {
            BXBlogCutTagEventArgs args = new BXBlogCutTagEventArgs(option, TagWriter.Writer);

            if (!data.HideCut)
            {
                data.DoRenderBeginCut(this, args);
                // The content is rendered again with this same tag denied, so a nested cut is not
                // processed recursively inside the section.
                TagWriter.Process(content, start, length, new BXBBCodeTagDenyFilter(new string[] { tagNameLowerCase }));
                data.DoRenderEndCut(this, args);
            }
            else
            {
                // In hide mode the content is never written; handlers of this event receive the
                // writer so they can emit a replacement.
                data.DoRenderHideCut(this, args);
            }
        }

        /// <summary>
        /// Occurs when preview section starts.
        /// </summary>
        public event EventHandler<BXBlogCutTagEventArgs> RenderBeginCut
        {
            // The subscription goes to the shared Data, so handlers added on any produced copy
            // fire for all of them.
            add { data.RenderBeginCut += value; }
            remove { data.RenderBeginCut -= value; }
        }

        /// <summary>
        /// Occurs when preview section ends.
        /// </summary>
        public event EventHandler<BXBlogCutTagEventArgs> RenderEndCut
        {
            add { data.RenderEndCut += value; }
            remove { data.RenderEndCut -= value; }
        }

        /// <summary>
        /// Occurs when a portion of document has been hidden by cut.
        /// </summary>
        public event EventHandler<BXBlogCutTagEventArgs> RenderHideCut
        {
            add { data.RenderHideCut += value; }
            remove { data.RenderHideCut -= value; }
        }
    }

    /// <summary>
    /// <see cref="BXBlogCutTagProcessor"/> event handler arguments.
    /// </summary>
    public class BXBlogCutTagEventArgs : EventArgs
    {
        readonly TextWriter writer;
        readonly string option;

        /// <summary>
        /// Initializes a new instance of the <see cref="BXBlogCutTagEventArgs"/> class.
        /// </summary>
        internal BXBlogCutTagEventArgs(string option, TextWriter writer)
        {
            this.writer = writer;
            this.option = option;
        }

        /// <summary>
        /// Provider's writer.
        /// </summary>
        public TextWriter Writer
        {
            get { return writer; }
        }

        /// <summary>
        /// Provider option.
        /// </summary>
        public string Option
        {
            get { return option; }
        }
    }


    /// <summary>
    /// Провайдер предварительного просмотра.
    /// </summary>
    public class BXBlogPreviewTagProcessor : BXBBCodeTagProcessor
    {
        /// <summary>
        /// Удерживает данные контекста провайдера.
        /// </summary>
        class Data
        {
            /// <summary>
            /// Показывать анонс.
            /// </summary>
            public bool Show = false;
        }

        /// <summary>
        /// Получает или устанавливает флаг состояния: показывать анонс.
        /// </summary>
        public bool Show
        {
            get { return data.Show; }
            set { data.Show = value; }
        }

        Data data;
        string option;

        /// <summary>
        /// Конструктор.
        /// </summary>
        public BXBlogPreviewTagProcessor()
        {
            data = new Data();
        }

        /// <summary>
        /// Конструктор.
        /// </summary>
        private BXBlogPreviewTagProcessor(Data data)
        {
            this.data = data;
        }

        /// <summary>
        /// Производит новый провайдер, используя другой контекст.
        /// </summary>
        public override BXBBCodeTagProcessor Produce()
        {
            // As with the cut processor, the Show flag is shared with every produced copy.
            return new BXBlogPreviewTagProcessor(data);
        }

        /// <summary>
        /// Возвращает "истина" если провайдер принимает тег для обработки.
        /// </summary>
        public override bool AcceptsTag(string tagNameLowerCase, string option, bool opening)
        {
            // Отвергаем открывающие теги с параметрами
            if (opening && (option != null))
                return false;
            // Оставляем все остальное
            return true;
        }

        /// <summary>
        /// Формирует разметку для открывающего тега.
        /// </summary>
        /// <param name="tagNameLowerCase">Имя тега в нижнем регистре.</param>
        /// <param name="level">Уровень тега - десятичное число. Состоит из номера тега на текущем более высоком 
        /// уровне и номера уровня (начиная с одного - самый высокий уровень). Уровни разделены точкой. 
        /// Все подтеги верхнего тега имеют номер 1 после последней точки. 
        /// У тегов верхнего уровня номер равен 1 и уровней нет по сути.</param>
        /// <param name="option">Заголовок тега.</param>
        public override BXBBCodeContentMode Open(string tagNameLowerCase, Int32 level, String option)
        {
            // Скрываем содержимое. Закрывающий тег также скрывается.
            return BXBBCodeContentMode.Special;
        }

        /// <summary>
        /// Формирует разметку для закрывающего тега.
        /// </summary>
        public override void Close(string tagNameLowerCase, Int32 level, string content, int start, int length)
        {
            // The tag and its content are output only when Show is set; otherwise the whole
            // section is dropped. Tags inside it are processed without any filter.
            if (data.Show)
                TagWriter.Process(content, start, length, null);
        }
    }

}
