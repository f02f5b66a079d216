/*
 * Runs a multi-step wizard whose steps are listed in wizard.xml files under virtual directories,
 * organised as a tree of sequences. A step path alternates step names and child sequence ids, e.g.
 * "intro/db/connect" is step connect of sequence db hosted by step intro of the root.
 * FindStepSequence walks such paths, creating child sequences on first visit through the hosting
 * step's control and caching them on that step. Act loads the step's .ascx control, runs the
 * action, and rewrites relative Action, Finish, Cancel and StartSequence results into absolute
 * Action results. GetNextStep and GetPrevStep move only within one sequence, skipping steps marked
 * skip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Compilation;
using System.Xml;
using Nordenex.DataTypes;
using Nordenex.IO;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex.UI.Wizards
{
	/// <summary>
	/// Класс для управления работой веб мастера
	/// </summary>
	public class BXWizard
	{
		/// <summary>
		/// Root sequence, read from wizard.xml in the constructor; every step path is resolved
		/// starting from it.
		/// </summary>
		private Sequence root;
		private string locale;
		/// <summary>
		/// Cache for Title, filled on first read and reused afterwards.
		/// </summary>
		private string titleLocalized;
		/// <summary>Язык</summary>
		public string Locale
		{
			get { return locale; }
		}

		/// <summary>Название первого шага последовательности</summary>
		public string FirstStep
		{
			get { return root.FirstStep; }
		}

		/// <summary>Название последнего шага последовательности</summary>
		public string LastStep
		{
			get { return root.LastStep; }
		}

		/// <summary>Локализованный заголовок мастера</summary>
		public string Title
		{
			get
			{
				if (titleLocalized == null)
					titleLocalized = Regex.Replace(root.Title ?? String.Empty, @"\$([a-z0-9._]*)\$", delegate(Match m)
					{
						return String.IsNullOrEmpty(m.Groups[1].Value) ? "$" : BXLoc.GetMessage(locale, root.path + "/wizard.xml", m.Groups[1].Value);
					}, RegexOptions.IgnoreCase);

				return titleLocalized;
			}
		}

		/// <summary>Создание экземпляра класса</summary>
		/// <param name="virtualPath">Путь к веб-мастеру</param>
		/// <param name="locale">Язык</param>
		/// <param name="navigation">Навигация</param>
		public BXWizard(string virtualPath, string locale, BXWizardNavigation navigation)
		{
			this.locale = locale;
			// The root wizard.xml is read here, so construction fails if that file cannot be
			// loaded.
			root = new Sequence(virtualPath, locale, navigation);
		}

		/// <summary>Инициализация</summary>
		/// <param name="context">Контекст</param>
		public void Initialize(BXWizardContext context)
		{
			root.Initialize(context);
		}

		public BXWizardResult Act(string step, string action, BXCommonBag parameters, BXWizardContext context)
		{
			string id = null;
			Sequence sequence = null;
			StepInfo stepInfo;

			// Fails when the path cannot be walked or its last segment is not a step of the
			// resolved sequence; the step name is HTML-encoded before going into the error
			// message.
			if (!FindStepSequence(step, 0, root, context, false, ref id, ref sequence) || !sequence.stepsIndex.TryGetValue(id, out stepInfo))
				return new BXWizardResultError(String.Format("Step \"{0}\" is not found", HttpUtility.HtmlEncode(step)));
			try
			{
				// A new step control is created and initialised on every call, so nothing from a
				// previous action survives in the step object itself.
				BXWizardStep stepObject = stepInfo.CreateStep(sequence.path);
				stepObject.Init(context);
				return ProcessSpecialResults(step, stepObject.OnWizardAction(action, parameters), context);
			}
			catch (Exception e)
			{
				// Any exception from step creation, the action or ProcessSpecialResults becomes an
				// error result carrying the HTML-encoded exception text.
				return new BXWizardResultError(BXStringUtility.HtmlEncodeEx(e.ToString()));
			}
		}

		private BXWizardResult ProcessSpecialResults(string stepPath, BXWizardResult result, BXWizardContext context)
		{
			// An Action result names a step relative to the current sequence: an empty Step keeps
			// the current path, otherwise the last segment is replaced, e.g. "intro/db/connect"
			// with Step "check" becomes "intro/db/check"; a path with no slash is returned
			// unchanged.
			if (result.Type == BXWizardResultType.Action)
			{
				BXWizardResultAction action = (BXWizardResultAction)result;
				int index = stepPath.LastIndexOf('/');
				if (index < 0)
					return result;
				return new BXWizardResultAction(String.IsNullOrEmpty(action.Step) ? stepPath : ((index < stepPath.Length ? stepPath.Remove(index + 1) : stepPath) + action.Step), action.Action, action.Parameters);
			}
			else if (result.Type == BXWizardResultType.Finish)
			{
				// At root level the Finish result is returned unchanged; otherwise the last two
				// segments are dropped to reach the hosting step, e.g. "intro/db/connect" becomes
				// "intro", which then receives the "sequence_finish" action.
				int index = stepPath.LastIndexOf('/');
				if (index == 0 || index == -1)
					return result;
				index = stepPath.LastIndexOf('/', index - 1);
				string path = index > 0 ? stepPath.Remove(index) : "";
				return new BXWizardResultAction(path, "sequence_finish", null);
			}
			else if (result.Type == BXWizardResultType.Cancel)
			{
				int index = stepPath.LastIndexOf('/');
				// Same parent lookup as Finish, but cancelling at root level yields null instead
				// of a result.
				if (index == 0 || index == -1)
					return null;
				index = stepPath.LastIndexOf('/', index - 1);
				string path = index > 0 ? stepPath.Remove(index) : "";
				return new BXWizardResultAction(path, "sequence_cancel", null);
			}
			else if (result.Type == BXWizardResultType.Callback)
			{
				StartSequenceResult startSequence = result as StartSequenceResult;
				if (startSequence != null)
				{
					string id = null;
					Sequence sequence = null;
					// The current step acts as host of the requested child sequence; the trailing
					// slash makes FindStepSequence end on an empty step name so only the sequence
					// is resolved, e.g. "intro" with Id "db" resolves "intro/db/".
					string path = stepPath + "/" + startSequence.Id + "/";

					if (!FindStepSequence(path, 0, root, context, startSequence.Initialize, ref id, ref sequence))
						throw new Exception("Sequence is not found");
					// An explicit Step wins; otherwise LastStep chooses between the child
					// sequence's last and first non-skipped step, e.g. "intro/db/" plus db's
					// FirstStep.
					return new BXWizardResultAction(path + (startSequence.Step ?? (startSequence.LastStep ? sequence.LastStep : sequence.FirstStep)), startSequence.Action, startSequence.Parameters);
				}
			}

			return result;
		}

		#region Static
		/// <summary>
		/// Запуск родительской подпоследовательности
		/// </summary>
		/// <param name="id">Идентификатор вызываемой родительской подпоследовательности</param>
		/// <param name="step">Идентификатор шага внутри родительской вызываемой подпоследовательности</param>
		/// <param name="initialize">Признак необходимости инициализации</param>
		public static BXWizardResult StartSequence(string id, string step, bool initialize)
		{
			// The marker result only takes effect when returned from a step's OnWizardAction
			// through Act, where ProcessSpecialResults turns it into an Action on the child
			// sequence.
			return new StartSequenceResult
			{
				Id = id,
				Step = step,
				Initialize = initialize
			};
		}

		/// <summary>
		/// Запуск родительской подпоследовательности
		/// </summary>
		/// <param name="id">Идентификатор вызываемой родительской подпоследовательности</param>
		/// <param name="step">Идентификатор шага внутри родительской вызываемой подпоследовательности</param>
		/// <param name="action">Действие над вызываемым шагом</param>
		/// <param name="parameters">Параметры выполняемого действия</param>
		/// <param name="initialize">Признак необходимости инициализации</param>
		public static BXWizardResult StartSequence(string id, string step, string action, BXCommonBag parameters, bool initialize)
		{
			return new StartSequenceResult
			{
				Id = id,
				Step = step,
				Initialize = initialize,
				Action = action,
				Parameters = parameters
			};
		}

		/// <summary>
		/// Запуск родительской подпоследовательности
		/// </summary>
		/// <param name="id">Идентификатор вызываемой родительской подпоследовательности</param>
		/// <param name="lastStep">Признак, указывающий, нужно ли переходить на последний или первый шаг вызываемой родительской подпоследовательности</param>
		/// <param name="initialize">Признак необходимости инициализации</param>
		public static BXWizardResult StartSequence(string id, bool lastStep, bool initialize)
		{
			return new StartSequenceResult
			{
				Id = id,
				LastStep = lastStep,
				Initialize = initialize
			};
		}

		/// <summary>
		/// Запуск родительской подпоследовательности
		/// </summary>
		/// <param name="id">Идентификатор вызываемой родительской подпоследовательности</param>
		/// <param name="lastStep">Признак, указывающий, нужно ли переходить на последний или первый шаг вызываемой родительской подпоследовательности</param>
		/// <param name="action">Действие над вызываемым шагом</param>
		/// <param name="parameters">Параметры выполняемого действия</param>
		/// <param name="initialize">Признак необходимости инициализации</param>
		public static BXWizardResult StartSequence(string id, bool lastStep, string action, BXCommonBag parameters, bool initialize)
		{
			return new StartSequenceResult
			{
				Id = id,
				LastStep = lastStep,
				Initialize = initialize,
				Action = action,
				Parameters = parameters
			};
		}
		#endregion

		/// <summary>
		/// Consumes two segments per level, a step name and the id of a child sequence hosted by
		/// that step, and recurses until one segment remains, which becomes the step name in the
		/// sequence reached; e.g. "a/b/c" finds step "a" in current, child "b", then step "c"
		/// there. Returns false for an unknown step, a path ending after a child id without a
		/// further slash, or a step whose control is not a sub-sequence provider.
		/// </summary>
		private bool FindStepSequence(string stepPath, int start, Sequence current, BXWizardContext context, bool initialize, ref string step, ref Sequence sequence)
		{
			int index = stepPath.IndexOf('/', start);
			if (index < 0)
			{
				// Substring is skipped at start zero because the whole path is then the step name.
				step = start == 0 ? stepPath : stepPath.Substring(start, stepPath.Length - start);
				sequence = current;
				return true;
			}

			string stepId = stepPath.Substring(start, index - start);
			start = index + 1;
			index = stepPath.IndexOf('/', start);
			if (index == -1)
				return false;

			StepInfo stepInfo;
			if (!current.stepsIndex.TryGetValue(stepId, out stepInfo))
				return false;

			Sequence child;
			string childId = stepPath.Substring(start, index - start);
			// Child sequences are built only on first visit and cached on the hosting step; the
			// initialize flag matters only at that moment, so later lookups reuse the cached
			// sequence whatever the flag.
			if (stepInfo.Sequences == null || !stepInfo.Sequences.TryGetValue(childId, out child))
			{
				if (stepInfo.Sequences == null)
					stepInfo.Sequences = new BXParamsBag<Sequence>();

				IBXWizardSubSequenceProvider provider = stepInfo.CreateSequenceProvider(current.path);
				if (provider == null)
					return false;

				// The child sequence's directory comes from the provider; navigation is merged and
				// step initialisation run only when initialize is requested.
				child = new Sequence(provider.GetSubSequencePath(childId, context), locale, initialize ? context.Navigation : null);
				if (initialize)
					child.Initialize(context);

				stepInfo.Sequences[childId] = child;
			}

			return FindStepSequence(stepPath, index + 1, child, context, initialize, ref step, ref sequence);
		}

		/// <summary>
		/// Returns the full path of the next non-skipped step in the same sequence, e.g.
		/// "intro/db/connect" to "intro/db/check", or null when the path does not resolve or no
		/// later step exists; it never climbs to the parent sequence.
		/// </summary>
		public string GetNextStep(string step, BXWizardContext context)
		{
			string id = null;
			Sequence sequence = null;

			if (!FindStepSequence(step, 0, root, context, false, ref id, ref sequence))
				return null;

			string nextId = sequence.GetNextStep(id);
			if (nextId == null)
				return null;

			int index = step.LastIndexOf('/');
			if (index >= 0)
				return (index != step.Length ? step.Remove(index + 1) : step) + nextId;
			return nextId;
		}
		/// <summary>
		/// Mirror of GetNextStep, scanning backwards within the same sequence.
		/// </summary>
		public string GetPrevStep(string step, BXWizardContext context)
		{
			string id = null;
			Sequence sequence = null;

			if (!FindStepSequence(step, 0, root, context, false, ref id, ref sequence))
				return null;

			string prevId = sequence.GetPrevStep(id);
			if (prevId == null)
				return null;

			int index = step.LastIndexOf('/');
			if (index >= 0)
				return (index != step.Length ? step.Remove(index + 1) : step) + prevId;
			return prevId;
		}

		/// <summary>
		/// One wizard.xml: steps keeps document order for navigation, stepsIndex gives lookup by
		/// name, and FirstStep and LastStep are the first and last non-skipped steps, staying null
		/// if every step is skipped.
		/// </summary>
		private class Sequence
		{
			internal List<StepInfo> steps = new List<StepInfo>();
			internal BXParamsBag<StepInfo> stepsIndex = new BXParamsBag<StepInfo>();
			internal string path;
			public string FirstStep;
			public string LastStep;
			public string Title;

			public Sequence(string virtualPath, string locale, BXWizardNavigation navigation)
			{
				path = virtualPath;
				ReadWizard(virtualPath, locale, navigation);
			}

			private void ReadWizard(string wizardPath, string locale, BXWizardNavigation navigation)
			{
				// The path is stored without a trailing slash because later code appends
				// "/wizard.xml" and step file names to it.
				path = VirtualPathUtility.RemoveTrailingSlash(wizardPath);

				string fileName = Path.Combine(BXPath.MapPath(path), "wizard.xml");
				XmlDocument doc = new XmlDocument();
				doc.Load(fileName);
				XmlElement root = doc.DocumentElement;

				XmlAttribute attribute = root.Attributes["title"];
				if (attribute != null)
					Title = attribute.Value;

				foreach (XmlElement node in root.SelectNodes("/wizard/steps/step"))
				{
					// Step nodes without a name attribute are ignored; an unparsable skip value
					// leaves skip false.
					attribute = node.Attributes["name"];
					if (attribute != null)
					{
						string stepName = attribute.Value;
						bool skip = false;

						attribute = node.Attributes["skip"];
						if (attribute != null)
							bool.TryParse(attribute.Value, out skip);

						StepInfo step = new StepInfo
						{
							Name = stepName,
							Skip = skip
						};

						steps.Add(step);
						stepsIndex.Add(step.Name, step);

						if (!skip)
						{
							if (FirstStep == null)
								FirstStep = step.Name;
							LastStep = step.Name;
						}
					}
				}

				// Navigation entries are inserted right after the currently selected one; an entry
				// whose name already exists is removed and replaced at its former position, and
				// the entries that follow continue from there.
				if (navigation != null)
				{
					int stepIndex = navigation.IndexOf(navigation[navigation.Selected]) + 1;
					foreach (XmlElement node in root.SelectNodes("/wizard/navigation/step"))
					{
						attribute = node.Attributes["name"];
						if (attribute != null)
						{
							string stepName = attribute.Value;
							bool visible;
							attribute = node.Attributes["visible"];
							// A missing or unparsable visible attribute means visible.
							if (attribute == null || !bool.TryParse(attribute.Value, out visible))
								visible = true;

							string titleHtml = String.Empty;
							attribute = node.Attributes["title"];
							if (attribute != null)
							{
								titleHtml = Regex.Replace(attribute.Value, @"\$([a-z0-9._]*)\$", delegate(Match m)
								{
									return String.IsNullOrEmpty(m.Groups[1].Value) ? "$" : BXLoc.GetMessage(locale, path + "/wizard.xml", m.Groups[1].Value);
								}, RegexOptions.IgnoreCase);
							}
							string step = null;
							attribute = node.Attributes["step"];
							if (attribute != null)
								step = attribute.Value;
							string action = null;
							attribute = node.Attributes["action"];
							if (attribute != null)
								action = attribute.Value;
							bool allowAction;
							attribute = node.Attributes["allowAction"];
							// Without a valid allowAction attribute, action transfer is allowed
							// only when a step or an action is given.
							if (attribute == null || !bool.TryParse(attribute.Value, out allowAction))
								allowAction = !(String.IsNullOrEmpty(step) && String.IsNullOrEmpty(action));

							BXWizardNavigationStep existing = navigation[stepName];
							if (existing != null)
							{
								stepIndex = navigation.IndexOf(existing);
								navigation.RemoveAt(stepIndex);
							}

							navigation.Insert(stepIndex++, new BXWizardNavigationStep(stepName)
							{
								Visible = visible,
								TitleHtml = titleHtml,
								Step = step,
								Action = action,
								AllowActionTransfer = allowAction
							});
						}
					}
				}
			}

			/// <summary>
			/// Every step, skipped ones included, gets a fresh control that receives Init and then
			/// OnWizardInit.
			/// </summary>
			public void Initialize(BXWizardContext context)
			{
				foreach (StepInfo step in steps)
				{
					BXWizardStep stepObject = step.CreateStep(path);
					stepObject.Init(context);
					stepObject.OnWizardInit();
				}
			}

			/// <summary>
			/// Scans backwards until the named step is found by case-insensitive name, then returns
			/// the nearest earlier non-skipped step; e.g. with steps a, b (skip), c the previous of
			/// c is a. Returns null when the name is absent or nothing precedes it.
			/// </summary>
			public string GetPrevStep(string step)
			{
				bool startFound = false;
				for (int i = steps.Count - 1; i >= 0; i--)
				{
					StepInfo s = steps[i];

					if (!startFound)
					{
						if (String.Equals(s.Name, step, StringComparison.OrdinalIgnoreCase))
							startFound = true;
					}
					else
					{
						if (!s.Skip)
							return s.Name;
					}
				}
				return null;
			}

			/// <summary>
			/// Forward counterpart of GetPrevStep; with steps a, b (skip), c the next of a is c.
			/// </summary>
			public string GetNextStep(string step)
			{
				bool startFound = false;
				for (int i = 0; i < steps.Count; i++)
				{
					StepInfo s = steps[i];

					if (!startFound)
					{
						if (String.Equals(s.Name, step, StringComparison.OrdinalIgnoreCase))
							startFound = true;
					}
					else
					{
						if (!s.Skip)
							return s.Name;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Per-step data: Sequences caches the child sequences this step hosts, keyed by child id,
		/// and is created lazily by FindStepSequence.
		/// </summary>
		private class StepInfo
		{
			public BXParamsBag<Sequence> Sequences;
			public string Name;
			public bool Skip;

			/// <summary>
			/// Instantiates the control at path/Name.ascx on every call and asks it for the step
			/// object.
			/// </summary>
			public BXWizardStep CreateStep(string path)
			{
				return ((IBXWizardStepProvider)BuildManager.CreateInstanceFromVirtualPath(BXPath.Combine(path, Name + ".ascx"), typeof(IBXWizardStepProvider))).GetStep();
			}

			public IBXWizardSubSequenceProvider CreateSequenceProvider(string path)
			{
				// Uses a soft cast, so a control that is not a sub-sequence provider yields null,
				// which FindStepSequence treats as not found.
				return BuildManager.CreateInstanceFromVirtualPath(BXPath.Combine(path, Name + ".ascx"), typeof(IBXWizardSubSequenceProvider)) as IBXWizardSubSequenceProvider;
			}
		}
		/// <summary>
		/// Callback-typed result built by the StartSequence factories and consumed in
		/// ProcessSpecialResults; Step, when set, takes precedence over LastStep.
		/// </summary>
		private class StartSequenceResult : BXWizardResult
		{
			public StartSequenceResult() : base(BXWizardResultType.Callback) { }

			public string Id;
			public string Step;
			public string Action;
			public BXCommonBag Parameters;
			public bool LastStep;
			public bool Initialize;
		}
	}
}
