/*
 * Defines a named, ordered category (title, code, sort weight) and keeps a per-request registry of
 * categories keyed by code. Every constructor call writes the new instance into that registry.
 * Each static factory property builds a fresh instance on every read, with a localized title from
 * the "main" module, so reading one also refreshes the registry entry for its code. The registry
 * lives in the current HTTP request's Items collection, so it starts empty for each request and is
 * shared by all code running in that request.
 */
using System;
using System.Security.Permissions;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

using Nordenex;
using Nordenex.UI;
using Nordenex.DataTypes;
using Nordenex.Services.Text;
using Nordenex.Services;
using System.Web;


namespace Nordenex.Components
{
    public class BXCategory
    {
        private string title;
        /// <summary>
        /// Fixed after construction because it is the key under which the instance is stored in
        /// Categories.
        /// </summary>
        private readonly string code;
        private int sort;

        /// <summary>
        /// Null title or code is rejected, but sort takes any int. Building a second category with
        /// an existing code replaces the first in Categories, so the most recently built instance
        /// for a code wins.
        /// </summary>
        public BXCategory(string title, string code, int sort)
        {
            if (title == null)
                throw new ArgumentNullException("title");
            if (code == null)
                throw new ArgumentNullException("code");
            this.title = title;
            this.code = code;
            this.sort = sort;
            // Registration happens on every construction, including each read of the static
            // factory properties below.
            Categories[code] = this;
        }

        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        public string Code
        {
            get { return code; }
        }

        public int Sort
        {
            get { return sort; }
            set { sort = value; }
        }

        public static BXParamsBag<BXCategory> Categories
        {
            get
            {
                // Created lazily on the first access in a request. The null check comes before Add
                // so that Add never meets an existing key.
                if (HttpContext.Current.Items["CategoryCache"] == null)
                    HttpContext.Current.Items.Add("CategoryCache", new BXParamsBag<BXCategory>());
                return HttpContext.Current.Items["CategoryCache"] as BXParamsBag<BXCategory>;
            }
        }

        /// <summary>
        /// A new object comes back on every read, so two reads of Main are different instances with
        /// the same Code; compare categories by Code rather than by reference. Its sort value of
        /// 100 is the smallest among these factories.
        /// </summary>
        public static BXCategory Main
        {
            get
            {
                return new BXCategory(BXLoc.GetModuleMessage("main", "Category.MainSettings.Title"), "MAIN", 100);
            }
        }

        /// <summary>
        /// DataSource and PlaybackSettings both use sort 150, so sort alone does not tell them
        /// apart.
        /// </summary>
        public static BXCategory DataSource
        {
            get
            {
                return new BXCategory(BXLoc.GetModuleMessage("main", "Category.DataSource.Title"), "DataSource", 150);
            }
        }

        public static BXCategory PlaybackSettings
        {
            get
            {
                return new BXCategory(BXLoc.GetModuleMessage("main", "Category.PlaybackSettings.Title"), "PlaybackSettings", 150);
            }
        }

        public static BXCategory CustomField
        {
            get
            {
                return new BXCategory(BXLoc.GetModuleMessage("main", "Category.CustomField.Title"), "CustomField", 120);
            }
        }

        public static BXCategory AdditionalSettings
        {
            get
            {
                return new BXCategory(BXLoc.GetModuleMessage("main", "Caregory.AdditionalSettings.Title"), "AdditionalSettings", 200);
            }
        }

        public static BXCategory UrlSettings
        {
            get
            {
                return new BXCategory(BXLoc.GetModuleMessage("main", "Category.LinkSettings.Title"), "UrlSettings", 250);
            }
        }

        public static BXCategory Sef
        {
            get
            {
                // The registry key here is "SEF", not the property name.
                return new BXCategory(BXLoc.GetModuleMessage("main", "Category.FriendlyUrlSettings.Title"), "SEF", 300);
            }
        }

        public static BXCategory Ajax
        {
            get
            {
                return new BXCategory(BXLoc.GetModuleMessage("main", "Category.AjaxSettings.Title"), "Ajax", 400);
            }
        }

        public static BXCategory SearchSettings
        {
            get
            {
                return new BXCategory(BXLoc.GetModuleMessage("main", "Category.SearchSettings.Title"), "SearchSettings", 500);
            }
        }

        public static BXCategory ListSettings
        {
            get
            {
                return new BXCategory(BXLoc.GetModuleMessage("main", "Category.ListSettings.Title"), "ListSettings", 700);
            }
        }

        public static BXCategory DetailSettings
        {
            get
            {
                return new BXCategory(BXLoc.GetModuleMessage("main", "Category.DetailViewSettings.Title"), "DetailSettings", 800);
            }
        }

        public static BXCategory Rss
        {
            get
            {
                return new BXCategory(BXLoc.GetModuleMessage("main", "Category.Rss.Title"), "Rss", 850);
            }
        }

        public static BXCategory Paging
        {
            get
            {
                return new BXCategory(BXLoc.GetModuleMessage("main", "Category.Paging.Title"), "Paging", 900);
            }
        }

        public static BXCategory PhotogallerySettings
        {
            get
            {
                return new BXCategory(BXLoc.GetModuleMessage("main", "Category.Photogallery.Title"), "PhotogallerySettings", 1000);
            }
        }

        public static BXCategory CacheSettings
        {
            get
            {
                // At 2000, CacheSettings has the largest sort value of the factories here.
                return new BXCategory(BXLoc.GetModuleMessage("main", "Caregory.CacheSettings.Title"), "CacheSettings", 2000);
            }
        }

        public static BXCategory CommentSettings
        {
            get
            {
                // CommentSettings (820) and VotingSettings (830) are declared last, but their sort
                // values place them between DetailSettings (800) and Rss (850).
                return new BXCategory(BXLoc.GetModuleMessage("main", "Category.CommentSettings.Title"), "CommentSettings", 820);
            }
        }

        public static BXCategory VotingSettings
        {
            get
            {
                return new BXCategory(BXLoc.GetModuleMessage("main", "Category.VotingSettings.Title"), "VotingSettings", 830);
            }
        }
    }
}
