using System;
using System.Web.UI;
using System.Web.UI.WebControls;

using Nordenex.Services;

namespace Nordenex.UI
{
    /// <summary>
    /// <para>Представляет базовый класс для всех административных мастер-страниц.</para>
    /// </summary>
    public class BXAdminMasterPage : MasterPage
    {
        /// <summary>
        /// Default icon id, used until a page sets PageIconId.
        /// </summary>
        private string pageIconId = "default_page_icon";
        /// <summary>
        /// <para>Получает или задает заголовок страницы.</para>
        /// </summary>
        public string Title
        {
            get
            {
                // The title lives in a LabelPageTitle control of the master markup. Without that
                // control the getter returns an empty string.
                Label label = this.FindControl("LabelPageTitle") as Label;
                if (label != null)
                {
                    return label.Text;
                }
                return string.Empty;
            }
            set
            {
                // Without a LabelPageTitle control, setting the title is silently ignored.
                Label label = this.FindControl("LabelPageTitle") as Label;
                if (label != null)
                {
                    label.Text = value;
                }
            }
        }
        /// <summary>
        /// Получает локализованное сообщение по ключу.
        /// </summary>
        /// <param name="key">
        /// Ключ сообщения.
        /// </param>
        public string GetMessage(string key)
        {
            return BXLoc.GetMessage(this, key);
        }
        /// <summary>
        /// Вызывается после события <see cref="System.Web.UI.Control.PreRender" /> для завершения последнего этапа жизненного цикла объекта.
        /// </summary>
        /// <param name="e">Объект <see cref="T:System.EventArgs" />, содержащий данные о событии.</param>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
        }
        /// <summary>
        /// Получает или задает идентификатор пиктограммы страницы.
        /// </summary>
        public string PageIconId
        {
            get { return this.pageIconId; }
            // A null value is stored as an empty string, so the getter never returns null.
            set { this.pageIconId = value ?? string.Empty; }
        }
    }
}
