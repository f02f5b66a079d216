/*
 * Describes a component event by its message, holding a filtered copy of the caller's form filter
 * and a listener list; Update passes the whole object to BXComponentEventManager.
 */
using System;
using System.Collections.Generic;
using Nordenex.Components;
using Nordenex.DataLayer;
using Nordenex.Services;
using System.Web.Configuration;
using System.Security.Cryptography;
using Nordenex.Security;


namespace Nordenex.Modules
{
	public class BXComponentEvent
	{
		internal BXFormFilter filter;

		private string message;

		private List<BXComponentEventListener> listeners = new List<BXComponentEventListener>();


		internal BXComponentEvent(string message, BXFormFilter sourceFilter)
		{
			this.message = message;
			// Cloning leaves the caller's filter unchanged, and any existing message conditions
			// are then dropped so that exactly one Equal condition on this message remains.
			this.filter = sourceFilter == null ? new BXFormFilter() : sourceFilter.Clone();
			this.filter.RemoveAll(delegate(BXFormFilterItem item) { return item.filterName.Equals("message", StringComparison.OrdinalIgnoreCase); });
			this.filter.Add(new BXFormFilterItem("message", message, BXSqlFilterOperators.Equal));
		}


		public string Message { get { return message ?? String.Empty; } }

		public List<BXComponentEventListener> Listeners { get { return listeners; } }


		public void Update()
		{
			BXComponentEventManager.Update(this);
		}
	}
}
