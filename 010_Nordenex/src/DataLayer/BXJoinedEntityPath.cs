/*
 * Ordered list of join path segments that renders as "a/b/c". It is built from a field's
 * assignment chain, parsed from a string, or edited at either end. The backing list is created on
 * first use, so a new path has length 0 and renders as an empty string.
 */
using System;
using System.Collections.Generic;

namespace Nordenex.DataLayer
{
	public class BXJoinedEntityPath
	{
		private List<string> _parts = null;

		public BXJoinedEntityPath() 
		{ 
		}

		public BXJoinedEntityPath(BXSchemeFieldBase field)
		{
            this.SetByField(field);
		}

		public BXJoinedEntityPath(BXJoinedEntityPath path)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			this.InternalParts.AddRange(path.InternalParts);
		}

        /// <summary>
        /// Splits on '/' without dropping empty segments, so "a//b" gives three parts; null or
        /// empty input gives an empty path.
        /// </summary>
        public static BXJoinedEntityPath Parse(string path) 
        {
            BXJoinedEntityPath result = new BXJoinedEntityPath();
            if (!string.IsNullOrEmpty(path))
                result.InternalParts.AddRange(path.Split('/'));

            return result;
        }

		private List<string> InternalParts
		{
			get
			{
				return this._parts ?? (this._parts = new List<string>());
			}
		}

		#region Add, Clear
		public BXJoinedEntityPath AddToStart(string part)
		{
			if (string.IsNullOrEmpty(part))
				throw new ArgumentException("Is not specified!", "part");

			this.InternalParts.Insert(0, part);
			return this;
		}

		public BXJoinedEntityPath AddToEnd(string part)
		{
			if (string.IsNullOrEmpty(part))
				throw new ArgumentException("Is not specified!", "part");

			this.InternalParts.Add(part);
			return this;
		}

        

		public BXJoinedEntityPath Clear()
		{
            this.InternalParts.Clear();
			return this;
		}
        
        /// <summary>
        /// AssignTo[0] ends up last because each entry is inserted at the front. For example,
        /// entries keyed "Address" then "Author" give "Author/Address". The walk stops at the first
        /// null entry, and an empty key makes AddToStart throw.
        /// </summary>
        public void SetByField(BXSchemeFieldBase field)
        {
			if (field == null)
				throw new ArgumentNullException("field");

			this.Clear();
			for (int i = 0; i < field.AssignTo.Count; i++)
			{
				BXSchemeFieldBase.BXAssignField item = field.AssignTo[i];
                if (item == null)
                    break;

                this.AddToStart(item.IsDynamic ? item.JoinPath : item.GetOriginFieldKey());
            }
        }
		#endregion

		/// <summary>
		/// Returns a new path without the last segment; paths of length 0 or 1 give an empty path.
		/// The path itself is not changed.
		/// </summary>
		public BXJoinedEntityPath GetParent()
		{
			BXJoinedEntityPath result = new BXJoinedEntityPath();
			if (this.Length > 1)
			{
				result.InternalParts.AddRange(this.InternalParts);
				result.InternalParts.RemoveAt(this.InternalParts.Count - 1);
			}

			return result;
		}

		/// <summary>
		/// Unlike GetParent, this removes the last segment in place and returns it, or returns an
		/// empty string when there are no segments.
		/// </summary>
		public string TruncateTail()
		{
			if (this.InternalParts.Count == 0)
				return string.Empty;

			int lastIndex = this.InternalParts.Count - 1;
			string result = this.InternalParts[lastIndex];

			this.InternalParts.RemoveAt(lastIndex);
			return result;
		}
  

		public string Tail
		{
			get
			{
				return (this.InternalParts.Count > 0) ? this.InternalParts[this.InternalParts.Count - 1] : string.Empty;
			}
		}
   
		public int Length
		{
			get
			{
				return this.InternalParts.Count;
			}
		}
  
		public string this[int index]
		{
			get
			{
				List<string> parts = this.InternalParts;
                if (index < 0 || index >= parts.Count)
                    throw new ArgumentOutOfRangeException("index");

                return this.InternalParts[index];
			}
		}

		public override string ToString()
		{
			return string.Join("/", this.InternalParts.ToArray());
		}

		/// <summary>
		/// Joins the first length segments: "Author/Address/City" with length 2 gives
		/// "Author/Address", and 0 gives an empty string. A length greater than Length throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public string ToString(int length)
		{
			return string.Join("/", this.InternalParts.ToArray(), 0, length);
		}
	}
}
