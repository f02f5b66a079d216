/*
 * Declarations for promotion rules: action policy and synchronizer modes as bit flags, negative
 * synchronizer error codes, and a factory contract that builds conditions, actions, their configs,
 * editors and vetting synchronizers by type name.
 */
using System;

namespace Nordenex.Services.Promo
{
	[Flags]
	public enum BXPromoActionPolicy
	{
		Promotion = 1,
		Demotion = 2
	}

	/// <summary>
	/// Errors are negative and None is zero, so a value below zero marks any failure.
	/// </summary>
	public enum BXPromoSynchronizerError
	{
		None = 0,
		ModeNotFound = -1,
		ModeExec = -2,
		UnsupportedMode = -3,
		ThreadAbort = -128,
		General = -256
	}

	/// <summary>
	/// Modes are bits, so one run can request several; for example, CreateVettings | DeleteVettings
	/// is 12.
	/// </summary>
	[Flags]
	public enum BXPromoSynchronizerMode
	{
		ApplyAllRules = 1,
		ApplyRule = 2,
		CreateVettings = 4,
		DeleteVettings = 8,
		InvalidateVettings = 16
	}

	public interface IBXPromoFactory
	{
		BXPromoCondition CreateCondition(string typeName, int ruleId);
		BXPromoAction CreateAction(string typeName, int ruleId);
		BXPromoConditionConfig CreateConfigByConditionTypeName(string typeName);
		BXPromoActionConfig CreateConfigByActionTypeName(string typeName);
		BXNestedTypeInfo GetConditionInfo(string typeName);
		BXNestedTypeInfo GetActionInfo(string typeName);
		BXNestedTypeInfo[] GetConditionInfos();
		BXNestedTypeInfo[] GetActionInfos();
		BXPromoConditionConfigEditor[] CreateConditionConfigEditors();
		BXPromoConditionConfigEditor CreateConditionConfigEditor(string typeName);
		BXPromoActionConfigEditor[] CreateActionConfigEditors();
		BXPromoActionConfigEditor CreateActionConfigEditor(string typeName);
		BXPromoVettingSynchronizer CreateVettingSynchronizer(string boundEntityTypeId);
	}
}
