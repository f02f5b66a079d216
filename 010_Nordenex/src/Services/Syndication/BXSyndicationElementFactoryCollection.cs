/*
 * Named list type for syndication element factories, with standard Collection behaviour.
 */
using System.Collections.ObjectModel;

namespace Nordenex.Services.Syndication
{
	public class BXSyndicationElementFactoryCollection : Collection<IBXSyndicationElementFactory>
	{
	}
}
