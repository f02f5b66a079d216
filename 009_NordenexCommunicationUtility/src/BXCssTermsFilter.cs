/*
 * Reduces a list of CSS rule terms to one allowed identifier. The identifier filter takes the
 * first Identifier term matching an allowed value, ignoring case. It rewrites that term to the
 * allowed spelling with no operator and makes it the list's only element. With no match it returns
 * false and leaves the list untouched.
 */
using System;
using System.Collections.Generic;

namespace Nordenex.CommunicationUtility
{
	public abstract class BXCssTermsFilter
	{
		internal BXCssTermsFilter()
		{
		}

		internal abstract bool Process(List<BXCssRuleTerm> terms);
	}

	public class BXCssIdentifierTermFilter : BXCssTermsFilter
	{
		/// <summary>
		/// A null params array becomes empty, so Process then matches nothing and returns false.
		/// </summary>
		private string[] allowedValues;

		public BXCssIdentifierTermFilter(params string[] allowedValues)
		{
			this.allowedValues = allowedValues != null ? allowedValues : new string[0];
		}

		internal override bool Process(List<BXCssRuleTerm> terms)
		{
			BXCssRuleTerm result = null;
			foreach (BXCssRuleTerm term in terms)
			{
				if (term.Type != BXCssRuleTermType.Identifier)
					continue;

				int ind;

				if ((ind = Array.FindIndex(allowedValues, delegate(string input) { return string.Equals(input, term.Value, StringComparison.InvariantCultureIgnoreCase); })) >= 0)
				{
					term.Operator = '\0';
					term.Value = allowedValues[ind];
					result = term;
					break;
				}
			}

			if (result == null)
				return false;

			terms.Clear();
			terms.Add(result);

			return true;
		}
	}
}
