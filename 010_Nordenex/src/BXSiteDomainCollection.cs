/*
 * Typed entity collection of BXSiteDomain items using its Scheme, created empty or around an
 * existing list.
 */
using System.Collections.Generic;

namespace Nordenex
{
	public class BXSiteDomainCollection : Nordenex.DataLayer.BXEntityCollection<BXSiteDomain, BXSiteDomainCollection, BXSiteDomain.Scheme>
	{
		public BXSiteDomainCollection()
		{
		}

		public BXSiteDomainCollection(List<BXSiteDomain> list)
			: base(list)
		{
		}
		
	}
}
