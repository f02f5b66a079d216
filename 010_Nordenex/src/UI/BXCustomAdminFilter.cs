/*
 * Lets a page supply an admin filter item's behaviour through events instead of a subclass. Each
 * abstract method of BXAdminFilterBaseItem raises one event and returns what the handlers put into
 * its event arguments. With no handler attached, the filter is empty and initialization reports
 * false. Reset then does nothing, saved state is an empty dictionary, and loaded state is ignored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.UI;
using Nordenex.DataLayer;

namespace Nordenex.UI
{
	/// <summary>
	/// Элемент фильтра администаривного раздела с произвольной перегрузкой обработчиков различных событий.
	/// </summary>
	[DefaultEvent("OnBuildFilter")]
	[ToolboxItem(false)]
	[PersistChildren(true)]
	[ParseChildren(false)]
	public class BXCustomAdminFilter : BXAdminFilterBaseItem, INamingContainer
	{
		/// <summary>
		/// Параметры события построения запроса
		/// </summary>
		public class BuildFilterEventArgs : EventArgs
		{
			/// <summary>
			/// Handlers add conditions to Result, and BuildFilter reads this same instance back as
			/// an array.
			/// </summary>
			internal BXFormFilter result = new BXFormFilter();

			public BXFormFilter Result { get { return this.result; } }
		}

		public class StateEventArgs : EventArgs
		{
			private IDictionary state;

			public IDictionary State { get { return this.state; } }

			public StateEventArgs(IDictionary state)
			{
				this.state = state;
			}
		}

		public class InitEventArgs : EventArgs
		{
			/// <summary>
			/// Stays false unless a handler sets it, and InitValue returns it.
			/// </summary>
			public bool Initialized { get; set; }
		}

		public event EventHandler<BuildFilterEventArgs> OnBuildFilter;
	
		public event EventHandler<InitEventArgs> OnInit;

		public event EventHandler OnReset;

		public event EventHandler<StateEventArgs> OnSaveState;

		public event EventHandler<StateEventArgs> OnLoadState;

		/// <summary>
		/// Exposed as the inner default property, so markup nested inside the element becomes child
		/// controls.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Browsable(false)]
		[PersistenceMode(PersistenceMode.InnerDefaultProperty)]
		[NotifyParentProperty(true)]
		public override ControlCollection Controls
		{
			get { return base.Controls; }
		}

		public override BXFormFilterItem[] BuildFilter()
		{
			BuildFilterEventArgs e = new BuildFilterEventArgs();
			if (this.OnBuildFilter != null) this.OnBuildFilter(this, e);
			return e.result.ToArray();
		}

		public override bool InitValue()
		{
			if (this.OnInit != null)
			{
				InitEventArgs e = new InitEventArgs();
				this.OnInit(this, e);

				return e.Initialized;
			}
			else
			{
				return false;
			}
		}

		public override void Reset()
		{
			if (this.OnReset != null)
			{
				this.OnReset(this, EventArgs.Empty);
			}
		}

		public override IDictionary SaveState()
		{
			// Handlers write into this fresh dictionary through State, and the same dictionary is
			// returned.
			StateEventArgs e = new StateEventArgs(new Dictionary<object, object>());
			if (this.OnSaveState != null)
			{
				this.OnSaveState(this, e);
			}
			return e.State;
		}

		public override void LoadState(IDictionary state)
		{
			StateEventArgs e = new StateEventArgs(state);
			if (this.OnLoadState != null)
			{
				this.OnLoadState(this, e);
			}
		}
	}
}
