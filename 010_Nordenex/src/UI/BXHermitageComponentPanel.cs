using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace Nordenex.UI
{
	/// <summary>
	/// Класс панели для компонента Hermitage
	/// </summary>
	internal class BXHermitageComponentPanel : Control
	{
		private BXComponent component;
		private IncludeComponent includeComponent;
		
		//Инвариантные элементы интерфейса
		private BXHermitageComponentToolbar toolbar;
		private HtmlGenericControl wrapper;
		
		/// <summary>
		/// Контрол
		/// </summary>
		public BXComponent Component
		{
			get
			{
				return this.component;
			}
		}
		
		public IncludeComponent IncludeComponent
		{
			get
			{
				return this.includeComponent;
			}
		}
		
		/// <summary>
		/// Панель с инструментами
		/// </summary>
		public BXHermitageComponentToolbar ComponentToolbar
		{
			get
			{
				return this.toolbar;
			}
		}
		
		/// <summary>
		/// Обертка для панели и её контрола
		/// </summary>
		public HtmlGenericControl Wrapper
		{
			get 
			{ 
				return this.wrapper; 
			}
		}
		
		/// <summary>
		/// Конструктор класса
		/// </summary>
		public BXHermitageComponentPanel(IncludeComponent includeComponent)
		{
			// Both the include wrapper and its component are required when the panel is built, so
			// OnInit can use them without null checks.
			if (includeComponent == null)
			{
				throw new ArgumentNullException("includeComponent");
			}
			
			this.includeComponent = includeComponent;
			if (this.includeComponent.Component == null)
			{
				throw new InvalidOperationException("Could not find component");
			}
			
			this.component = this.includeComponent.Component;
		}
		
		protected override void OnInit(EventArgs e)
		{
			// создаем панель
			this.Controls.Add(this.toolbar = new BXHermitageComponentToolbar(this.includeComponent));
			
			// создаем обертку
			this.Controls.Add(this.wrapper = new HtmlGenericControl("DIV"));
			// A fixed ID gives the wrapper a predictable ClientID under this panel, and
			// WrapperClientID exposes it.
			this.wrapper.ID = "Wrapper";
			
			// закидываем в обертку
			this.wrapper.Controls.Add(this.component);
			
			// обработка по выставлению компонентного меню
			Control c = new Control();
			// A blank child control is used only to run ConstructMenu during the Load phase. It is
			// added last, after the toolbar and the component are in the tree.
			c.Load += new EventHandler(this.toolbar.ConstructMenu);
			this.Controls.Add(c);
			
			base.OnInit(e);
		}
		
		internal string WrapperClientID
		{
			get
			{
				// Before OnInit has run the wrapper does not exist yet, and an empty string is
				// returned instead of throwing.
				if (this.wrapper == null)
				{
					return string.Empty;
				}
				else
				{
					return this.wrapper.ClientID;
				}
			}
		}
	}
}
