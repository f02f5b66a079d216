using System;
using System.Web;

namespace Nordenex.Install
{
    /// <summary>
    /// Класс определяет параметры Integrated-режима выполнения запроса.
    /// </summary> 
	public class BXInstallerIMCheckerHttpModule : IHttpModule
	{
        /// <summary>
        /// Значение текущего запроса для определения Integrated режима выполнения запроса
        /// </summary> 
        public static readonly object IntegratedModeKey = new object();

        /// <summary>
        /// Метод без реализации
        /// </summary> 
		public void Dispose() { /* method intended do nothing */  }

        /// <summary>
        /// Метод для корректной работы http модулей
        /// </summary> 
		public void Init(HttpApplication context)
		{
			// Marking at BeginRequest makes the mark visible to every later event of the same
			// request.
			context.BeginRequest += new EventHandler(context_BeginRequest);
		}

        /// <summary>
        /// Помечает текущий запрос значением для определения Integrated-режима.
        /// </summary> 
        private void context_BeginRequest(object sender, EventArgs e)
		{
            var app = (System.Web.HttpApplication)sender;
            // Context.Items lives for one request. The key is a private object, so no other entry
            // can collide; the presence of the entry is the mark.
            app.Context.Items[IntegratedModeKey] = IntegratedModeKey;
        }
	}
}
