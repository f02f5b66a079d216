using System.Collections.Generic;
using Nordenex;
using Nordenex.Components;
using Nordenex.Components.Editor;
using Nordenex.Services;

namespace Nordenex.Components
{
    /// <summary>
    /// Используется в тех случаях, когда нужно задать направление сортировки (по убыванию или по возрастанию).
    /// </summary>
    /// <seealso cref="Nordenex.Components.BXParamSort"/>
    /// <seealso cref="Nordenex.Components.BXParam"/>
    public class BXParamSort : BXParam
    {
        /// <summary>
        /// These strings are the stored values that settings keep. Renaming them makes saved
        /// settings stop matching either option.
        /// </summary>
        private const string Desc = "Desc";
        private const string Asc = "Asc";

        /// <summary>
        /// <inheritdoc cref="BXParam.BXParam(string,BXParamType,string,ICollection{BXParamValue})" select="summary" />
        /// </summary>
        /// <param name="title"><inheritdoc cref="BXParam.BXParam(string,BXParamType,string,ICollection{BXParamValue})" path="/param" /></param>
        /// <param name="desc">Тип сортировки.</param>
        /// <param name="category"><inheritdoc cref="BXParam.BXParam(string,BXParamType,string,ICollection{BXParamValue})" path="/param" /></param>
        /// <param name="clientSideAction">Клиентская функция при вводе значения.</param>
        public BXParamSort(string title, bool desc, BXCategory category, ParamClientSideAction clientSideAction) :
            base(title, BXParamType.SingleSelection, desc ? Desc : Asc, category, null, clientSideAction)
        {
            // The order of the options is fixed: Asc first, then Desc, whatever the default is.
            Values.Add(new BXParamValue(BXLoc.GetModuleMessage("main", "ParamSorting.Asc.Value"), Asc));
            Values.Add(new BXParamValue(BXLoc.GetModuleMessage("main", "ParamSorting.Desc.Value"), Desc));
        }

        /// <summary>
        /// <inheritdoc cref="BXParam.BXParam(string,BXParamType,string,ICollection{BXParamValue})" select="summary" />
        /// </summary>
        /// <param name="title"><inheritdoc cref="BXParam.BXParam(string,BXParamType,string,ICollection{BXParamValue})" path="/param" /></param>
        /// <param name="desc">Тип сортировки.</param>
        /// <param name="category"><inheritdoc cref="BXParam.BXParam(string,BXParamType,string,ICollection{BXParamValue})" path="/param" /></param>
        public BXParamSort(string title, bool desc, BXCategory category)
            : this(title, desc, category, null)
        {
        }

        /// <summary>
        /// <inheritdoc cref="BXParam.BXParam(string,BXParamType,string,ICollection{BXParamValue})" select="summary" />
        /// По умолчанию используется сортировка по убыванию.
        /// </summary>
        /// <param name="title"><inheritdoc cref="BXParam.BXParam(string,BXParamType,string,ICollection{BXParamValue})" path="/param" /></param>
        /// <param name="category"><inheritdoc cref="BXParam.BXParam(string,BXParamType,string,ICollection{BXParamValue})" path="/param" /></param>
        public BXParamSort(string title, BXCategory category)
            : this(title, true, category, null)
        {
        }
    }
}
