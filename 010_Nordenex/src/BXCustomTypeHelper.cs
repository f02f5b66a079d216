/*
 * Builds the HTML for editing a multi-valued custom field. It emits one removable block per value
 * plus a blank value, a hidden template block, and an add link whose inline script clones that
 * template. Each rendered value is a composite format string whose {0} slot receives its delete
 * link.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex
{
    public static class BXCustomTypeHelper
    {
        /// <summary>
        /// Builds markup for editing multiple values of a custom field.
        /// </summary>
        /// <param name="propertyValues">Rendered values of property.</param>
        /// <param name="defaultPropertyRender">Render of a new empty value.</param>
        /// <param name="uniqueId">Unique prefix for element ids.</param>
        public static String GetMultipleView(ICollection<String> propertyValues, String defaultPropertyRender, String uniqueId)
        {
            // Adds the blank render to the caller's own collection, so the collection grows by one
            // on each call and the editor always shows one empty value.
            propertyValues.Add(defaultPropertyRender);
            StringBuilder builder = new StringBuilder();
            builder.Append("<div class=\"custom-field-string-multiple\">");
            builder.Append("<div>");
            // Ids are uniqueId plus a counter from 100: with uniqueId "f" and two values, the
            // blocks are f100, f101 and f102, and index ends at 103.
            int index = 100;
            String id;
            foreach (String s in propertyValues)
            {
                id = uniqueId + index++;
                builder.AppendFormat("<div class=\"custom-field-string-value\" id=\"{0}\">", id);
                // A delete link removes its block only while the container holds more than two
                // child nodes, which keeps the template and at least one value.
                builder.AppendFormat(s, String.Format("<a href=\"\" onclick=\"var d=document.getElementById('{0}');if(d && d.parentNode.childNodes.length > 2)d.parentNode.removeChild(d);return false;\" style=\"vertical-align: top;\" title=\"{1}\">{1}</a>", id, BXTextEncoder.HtmlTextEncoder.Encode(BXLoc.GetModuleMessage("main", "BXCustomTypeHelper.DeleteValue"))));
                builder.Append("</div>");
            }
            id = uniqueId + "hidden";
            builder.AppendFormat("<div style=\"display:none;\" class=\"custom-field-string-value\" id=\"{0}block\">", id);
            builder.AppendFormat(
                defaultPropertyRender,
                String.Format("<a href=\"\" id=\"{0}link\" onclick=\"var d=document.getElementById(this.id+'block');if(d && d.parentNode.childNodes.length > 2)d.parentNode.removeChild(d);return false;\" style=\"vertical-align: top;\" title=\"{1}\">{1}</a>", id, BXTextEncoder.HtmlTextEncoder.Encode(BXLoc.GetModuleMessage("main", "BXCustomTypeHelper.DeleteValue"))));
            builder.Append("</div>");
            builder.Append("</div>");
            // The add script starts from index and pre-increments, so the first clone in that
            // example is f104. It briefly renames the template link so the clone's link gets id
            // f104, restores the link, and inserts the visible clone before the template.
            builder.AppendFormat("<div><a href=\"\" onclick=\"var cnt = this.bxcnt ? this.bxcnt : {1}; this.bxcnt = ++cnt; var d=document.getElementById('{0}block'); var l=document.getElementById('{0}link'); if(d && l) {{l.id='{2}'+cnt; var n=d.cloneNode(true); l.id='{0}link'; n.id='{2}'+cnt+'block'; n.style.display='block'; d.parentNode.insertBefore(n,d);}} return false;\">{3}</a></div>", id, index, uniqueId, BXTextEncoder.HtmlTextEncoder.Encode(BXLoc.GetModuleMessage("main", "BXCustomTypeHelper.AddNewValue")));
            builder.Append("</div>");
            return builder.ToString();
        }
    }
}
