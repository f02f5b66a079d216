/*
 * Declarations for ratings: byte-backed calculation and refresh methods, negative synchronizer
 * errors, bit-flag synchronizer modes, and a factory that builds components, configs, editors,
 * synchronizers and dependencies by type name or XML tag name.
 */
using System;

namespace Nordenex.Services.Rating
{
	/// <summary>
	/// Backed by byte with no zero member, so a default-initialised value matches none of the
	/// names.
	/// </summary>
	public enum BXRatingCalculationMethod : byte
	{
		Sum = 1,
		Avg = 2,
		Custom = 3
	}

	public enum BXRatingRefreshMethod : byte
	{
		Instant = 1,
		Periodic = 2
	}

	public enum BXRatingSynchronizerError
	{
		None = 0,
		ModeExecError = -1,
		UnsupportedModeError = -2,
		ThreadAbortError = -128
	}

	/// <summary>
	/// Bits combine; for example, CalculateComponents | CalculateRating is 24, and None is zero.
	/// </summary>
	[Flags]
	public enum BXRatingSynchronizerMode
	{
		None = 0,
		DisengageComponents = 1,
		EngageComponets = 2,
		ComponentCustomAction = 4,
		CalculateComponents = 8,
		CalculateRating = 16,
		CalculateAllRatings = 32,
		RefreshAllRatings = 64
	}

	public interface IBXRatingComponentFactory
	{
		bool IsTypeSupported(string typeName);
		BXRatingComponent Create(string typeName, int ratingId, BXRatedItem ratedItem);
		bool IsConfigXmlTagNameSupported(string xmlTagName);
		BXRatingComponentConfig CreateConfigByXmlTagName(string xmlTagName);
		BXRatingComponentConfig CreateConfigByComponentTypeName(string componentTypeName);
		BXRatingComponentInfo[] GetInfos();
		BXRatingComponentConfigEditor[] CreateConfigEditors();
		BXRatingComponentConfigEditor CreateConfigEditor(string typeName);
		BXRatingComponentSynchronizer CreateSynchronizer(string typeName);
		BXRatingComponentDependency CreateDependency(string typeName);
	}
}
