/*
 * Parses a user search query into a tree of nodes, then turns that tree into a SQL condition over
 * a stem index and into highlight ranges for matched words. The constructor tokenizes the
 * uppercased query with GetToken and builds the tree with Parse. The root is always an OR group
 * whose children are single terms, parenthesized groups or AND groups, so adjacent terms bind
 * tighter than OR. BuildFrequencyCache can fetch per-stem frequency limits from the database.
 * BuildWhere passes the tree and those limits to SqlBuilder, which emits the text and registers
 * every value it uses as a SQL parameter. FillHighlightSegments reuses the same stems to mark
 * matching words in a text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Services.Text;

namespace Nordenex.Search
{
	/// <summary>
	/// Builds search SQL WHERE clause for given search query in given language
	/// </summary>
	public class BXSearchExpression
	{
		/// <summary>
		/// Operator spellings, sorted longest first by BuildOps, so a longer spelling such as ИЛИ
		/// is tried before И, which shares its first letter.
		/// </summary>
		private List<Option> obs;
		/// <summary>
		/// Letters of the query language. Every lookup in it uses BinarySearch, so the list must be
		/// sorted or the membership tests give wrong answers.
		/// </summary>
		private List<char> abet;
		/// <summary>
		/// Sorted set of characters that can begin an operator, a parenthesis or a quote. GetToken
		/// checks this set before it tries the full operator spellings.
		/// </summary>
		private List<char> tokenstart;
		private GroupNode root;
		private string lang;
		/// <summary>
		/// Number of stems the parser kept: one per non-stop word plus one per stem of each phrase.
		/// Zero makes IsEmpty true.
		/// </summary>
		private int realNodes;
		/// <summary>
		/// Filled lazily by the Highlights property and reused by later calls.
		/// </summary>
		private List<string> highlights;

		public bool IsEmpty { get { return realNodes == 0; } }
		public int WordCount { get { return realNodes; } }

		public BXSearchExpression(string lang, string expression)
		{
			this.lang = lang;
			// The alphabet has to exist before BuildOps, which reads it to set EndsWithAlpha.
			// BuildOps in turn has to run before the loop below, which reads the operator list.
			this.abet = BXSearchLanguages.BuildAlphabet(lang);
			BuildOps();
			this.tokenstart = new List<char>();

			int i;
			// Inserting at the complement of a failed BinarySearch keeps tokenstart sorted and
			// free of duplicates.
			foreach (Option t in this.obs)
				if (!string.IsNullOrEmpty(t.Token))
					if ((i = this.tokenstart.BinarySearch(t.Token[0])) < (0))
						this.tokenstart.Insert(~i, t.Token[0]);

			foreach (char op in "()\"")
				if ((i = this.tokenstart.BinarySearch(op)) < (0))
					this.tokenstart.Insert(~i, op);

			this.root = new GroupNode(false, null);
			var start = 0;
			// Uppercasing lets the uppercase operator spellings match however the user typed them.
			// An empty query leaves the root with no children.
			this.Parse(this.root, expression.ToUpperInvariant(), ref start, new StringBuilder(), true);
		}

		/// <summary>
		/// Reads one token starting at pos and advances pos past it, using t as a small state
		/// machine. In the End state nothing has been read yet, and characters that are neither
		/// letters nor token starts are skipped. Word collects alphabet letters, and Phrase
		/// collects everything up to the closing quote. When the input runs out it returns the
		/// state it reached, so a trailing word or an unclosed phrase is still returned; End comes
		/// back only when nothing was found.
		/// </summary>
		private Token GetToken(string line, ref int pos, StringBuilder collector)
		{
			var t = TokenType.End;
			collector.Length = 0;
			while (pos < line.Length)
			{
				char c = line[pos++];
				if (t == TokenType.Word)
				{
					if ((this.abet.BinarySearch(c)) >= (0))
					{
						collector.Append(c);
					}
					else
					{
						// Pushes the non-letter back so the next call sees it, for example the (
						// in WORD(.
						pos--;
						break;
					}
				}
				else if (t == TokenType.Phrase)
				{
					// The closing quote is consumed. Without one, the phrase runs to the end of
					// the input.
					if (c == '"')
						break;
					collector.Append(c);
				}
				else
				{
					if (t == TokenType.End && (this.tokenstart.BinarySearch(c)) >= (0))
					{
						if (c == '(')
						{
							t = TokenType.LeftParenthesis;
							break;
						}
						if (c == ')')
						{
							t = TokenType.RightParenthesis;
							break;
						}
						if (c == '"')
						{
							t = TokenType.Phrase;
							continue;
						}
						int i = pos - 1;
						bool b = false;
						int n;
						// Tries the operators longest first and takes the first one that matches
						// at this position.
						foreach (Option op in this.obs)
						{
							if (line.Substring(i).StartsWith(op.Token))
							{
								n = i + op.Token.Length;
								// A spelling that ends in a letter must be followed by a
								// non-letter or the end of input. For NOTE, N is a token start and
								// NOTE starts with NOT, but the next character E is a letter, so
								// no operator matches and N begins a word.
								if (!op.EndsWithAlpha || n >= line.Length || (this.abet.BinarySearch(line[n])) < (0))
								{
									t = op.TokenType;
									pos = n;
									b = true;
									break;
								}
							}
						}
						if (b)
							break;
					}
					// Reached when no operator matched, including a letter that only looked like
					// the start of one. A character outside the alphabet that is not an operator
					// is dropped.
					if (t == TokenType.End && (this.abet.BinarySearch(c)) >= (0))
					{
						t = TokenType.Word;
						collector.Append(c);
					}
				}
			}
			var a = new Token();
			a.Type = t;
			// Only words and phrases carry text; all other tokens leave Value null.
			if (t == TokenType.Phrase || t == TokenType.Word)
				a.Value = collector.ToString();
			return a;
		}

		/// <summary>
		/// Moves the pending AND sequence into the OR group. It does nothing when the sequence is
		/// empty, adds the node itself when there is one, and otherwise wraps the nodes in a new
		/// AND group. GroupNode adopts the list it is given, so a caller that keeps parsing passes
		/// renew to get a fresh list. Without it, later terms would be added to the group already
		/// placed in the OR.
		/// </summary>
		private void AppendAndToOr(GroupNode or, ref List<Node> and, bool renew)
		{
			if (and.Count == 0)
				return;
			if (and.Count == 1)
			{
				or.Nodes.Add(and[0]);
				and.Clear();
			}
			else
			{
				var node = new GroupNode(true, and);
				or.Nodes.Add(node);
				if (renew)
					and = new List<Node>();
			}
		}

		/// <summary>
		/// Builds the children of root from tokens until the input ends or, at a nested level, a
		/// closing parenthesis arrives. Terms collect in nodes as an implicit AND sequence, and an
		/// OR closes that sequence into root. For CAT DOG | BIRD this gives root = OR(AND(CAT,
		/// DOG), BIRD). It returns false when a ) closed this level and true when the input ran
		/// out. A true result makes every enclosing level finish too, so unclosed parentheses close
		/// at the end.
		/// </summary>
		private bool Parse(GroupNode root, string s, ref int pos, StringBuilder collector, bool zeroLevel)
		{
			var nodes = new List<Node>();
			Token token;

			bool pendingNot = false, pendingOr = false;
			while ((token = this.GetToken(s, ref pos, collector)).Type != TokenType.End)
			{
				switch (token.Type)
				{
					case TokenType.RightParenthesis:
						// A ) at the top level has nothing to close and is ignored.
						if (!zeroLevel)
						{
							this.AppendAndToOr(root, ref nodes, false);
							return false;
						}
						break;

					case TokenType.LeftParenthesis:
						if (pendingOr)
							this.AppendAndToOr(root, ref nodes, true);
						// A parenthesized group is an OR group of its own and takes any pending
						// NOT.
						var node = new GroupNode(false, null);
						node.IsNot = pendingNot;
						nodes.Add(node);
						pendingOr = false;
						pendingNot = false;
						if (this.Parse(node, s, ref pos, collector, false))
						{
							this.AppendAndToOr(root, ref nodes, false);
							return true;
						}
						break;

					case TokenType.Phrase:
					case TokenType.Word:
						Node n;
						if (token.Type == TokenType.Word)
						{
							// Stop words are dropped without using up a pending NOT or OR, so
							// those apply to the next kept term.
							if (BXSearchLanguages.IsStopWord(this.lang, token.Value))
								break;
							n = new StemNode(token.Value, this.lang);

							this.realNodes ++;
						}
						else
						{
							var phrase = new PhraseNode(token.Value, this.lang);
							// A phrase made only of stop words adds no node.
							if (phrase.Stems.Count == 0)
								break;
							this.realNodes += phrase.Stems.Count;
							n = phrase;
						}
						n.IsNot = pendingNot;
						if (pendingOr)
							this.AppendAndToOr(root, ref nodes, true);
						nodes.Add(n);
						pendingOr = false;
						pendingNot = false;
						break;

					case TokenType.Not:
						pendingNot = true;
						break;
					case TokenType.And:
						// AND between terms is already implicit. The token only cancels a NOT
						// before it, so NOT AND X leaves X positive.
						pendingNot = false;
						break;
					case TokenType.Or:
						// OR also cancels a pending NOT.
						pendingOr = true;
						pendingNot = false;
						break;
				}
			}
			this.AppendAndToOr(root, ref nodes, false);
			return true;
		}

		/// <summary>
		/// Builds the operator table in Latin and Cyrillic spellings for NOT, OR and AND.
		/// </summary>
		private void BuildOps()
		{
			this.obs = new List<Option>(
				new[]{
					new Option("~", TokenType.Not, false),
					new Option("!", TokenType.Not, false),
					new Option("NOT", TokenType.Not, false),
					new Option("НЕ", TokenType.Not, false),
					new Option("|", TokenType.Or, false),
					new Option("OR", TokenType.Or, false),
					new Option("ИЛИ", TokenType.Or, false),
					new Option("&", TokenType.And, false),
					new Option("+", TokenType.And, false),
					new Option("AND", TokenType.And, false),
					new Option("И", TokenType.And, false)
				}
			);
			this.obs.Sort((Comparison<Option>)delegate(Option a, Option b) {
				return b.Token.Length.CompareTo(a.Token.Length);
			});

			// EndsWithAlpha is derived here from the alphabet and replaces the constructor
			// argument. A spelling whose last character is not in this language's alphabet keeps
			// false and needs no word boundary.
			foreach (Option op in this.obs)
				if (!string.IsNullOrEmpty(op.Token) && (this.abet.BinarySearch(op.Token[op.Token.Length - 1]))>=(0))
					op.EndsWithAlpha = true;
		}

		/// <summary>
		/// Collects the distinct stems of the whole tree, negated ones included. It passes them to
		/// the Search_GetStemsFreq procedure as an XML list of s elements, together with the
		/// language and the result cap, and runs inside the given transaction. Each returned row
		/// overwrites its stem's entry. Stems with no row keep 0.0, which SqlBuilder treats as no
		/// frequency filter.
		/// </summary>
		internal Dictionary<string, double> BuildFrequencyCache(BXSqlTransaction tran)
		{
			var stem2limit = new Dictionary<string, double>();
			this.FillStemLimit(this.root, stem2limit);

			var xml = new StringBuilder();
			xml.Append("<stems>");
			foreach (string stem in stem2limit.Keys)
			{
				xml.Append("<s>");
				xml.Append(stem);
				xml.Append("</s>");
			}
			xml.Append("</stems>");

			using (var command = new BXSqlCommand("Search_GetStemsFreq").InTransaction(tran))
			{
				command.CommandType = System.Data.CommandType.StoredProcedure;
				command.Parameters.Add("@languageId", System.Data.SqlDbType.Char).Value = this.lang;
				command.Parameters.Add("@stems", System.Data.SqlDbType.Xml).Value = xml.ToString();
				command.Parameters.Add("@maxCount", System.Data.SqlDbType.Int).Value = BXSearchModule.Options.MaxSearchResults;
				using (var reader = command.ExecuteReader(System.Data.CommandBehavior.SequentialAccess))
				{
					while (reader.Read())
					{
						string stem = reader.GetStringRaw(0);
						double freq = reader.GetDouble(1);
						stem2limit[stem] = freq;
					}
				}
			}

			return stem2limit;
		}


		internal string BuildWhere(
			string contentParam,
			string contentIdParam,
			SqlParameterCollection paramCollection,
			BXSearchParameterGenerator paramGenerator,
			Dictionary<string, double> stemLimit,
			Dictionary<string, BXSearchWordInfo> words
		)
		{
			return new SqlBuilder(this.root, this.lang, contentParam, contentIdParam, paramCollection, paramGenerator, stemLimit, words).ToString();
		}

		private void FillStemLimit(Node root, Dictionary<string, double> dictionary)
		{
			switch (root.Type)
			{
				case BXSearchExpression.NodeType.Stem:
					dictionary[((StemNode)root).Stem] = 0.0;
					break;
				case BXSearchExpression.NodeType.Phrase:
					foreach (string stem in ((PhraseNode)root).Stems)
						dictionary[stem] = 0.0;
					break;
				case BXSearchExpression.NodeType.Or:
				case BXSearchExpression.NodeType.And:
					foreach (Node node in ((GroupNode)root).Nodes)
						this.FillStemLimit(node, dictionary);
					break;
			}
		}

		/// <summary>
		/// Built on first access and reused afterwards. Its stems include those under NOT.
		/// </summary>
		private List<string> Highlights
		{
			get
			{
				if (this.highlights == null)
					this.FillHighlights(this.root);
				return this.highlights;
			}
		}

		private void FillHighlights(Node n)
		{
			if (this.highlights == null)
				this.highlights = new List<string>();

			switch (n.Type)
			{
				case BXSearchExpression.NodeType.Stem:
					highlights.Add(((StemNode)n).Stem);
					break;
				case BXSearchExpression.NodeType.Phrase:
					foreach (string stem in ((PhraseNode)n).Stems)
						this.highlights.Add(stem);
					break;
				case BXSearchExpression.NodeType.Or:
				case BXSearchExpression.NodeType.And:
					foreach (Node node in ((GroupNode)n).Nodes)
						this.FillHighlights(node);
					break;
			}
		}

		/// <summary>
		/// Replaces segments with the ranges of whole words in input whose stem equals a query
		/// stem. Each stem is found case-insensitively, and the match is widened to the end of its
		/// run of letters. It counts only at a word start and only when stemming the uppercased
		/// word gives the stem back. For stem RUN in "the running dog", the hit at 4 widens to
		/// running and is added as (4, 7) only if RUNNING stems to RUN.
		/// </summary>
		public void FillHighlightSegments(string input, ICollection<BXSegment> segments)
		{
			if (segments == null)
				throw new System.ArgumentNullException("segments");
			if (input == null)
				throw new System.ArgumentNullException("input");

			segments.Clear();
			int start, end, p, remainingLength;
			foreach (string stem in this.Highlights)
			{
				start = 0;
				remainingLength = input.Length;
				while (start < input.Length && (p = input.IndexOf(stem, start, remainingLength, System.StringComparison.OrdinalIgnoreCase)) != -1)
				{
					if (p == input.Length)
					{
						end = p;
					}
					else
					{
						end = p + 1;
						while (end < input.Length && System.Char.IsLetter(input[end]))
							end++;
					}

					if (p == 0 || !System.Char.IsLetter(input[p - 1]))
					{
						if (stem == BXSearchLanguages.StemWord(this.lang, input.Substring(p, (end - p)).ToUpperInvariant()))
							segments.Add(new BXSegment(p, (end - p)));
					}
					// The search resumes after the whole word, so one word yields at most one
					// segment per stem.
					start = end;
					remainingLength = input.Length - end;
				}
			}
		}

		private class Token
		{
			public TokenType Type;
			public string Value;
		}

		/// <summary>
		/// Base of the parse tree. IsNot negates the node, and SqlBuilder then prefixes its clause
		/// with NOT.
		/// </summary>
		private class Node
		{
			NodeType type;
			public bool IsNot;

			public NodeType Type
			{
				get
				{
					return type;
				}
			}

			public Node(NodeType type)
			{
				this.type = type;
			}
		}

		private class StemNode : BXSearchExpression.Node
		{
			public string Stem;

			public StemNode(string word, string lang)
				: base(NodeType.Stem)
			{
				Stem = BXSearchLanguages.StemWord(lang, word);
			}
		}

		/// <summary>
		/// Keeps the whitespace-compacted text for the LIKE match and the stems of its non-stop
		/// words for the index lookup.
		/// </summary>
		private class PhraseNode : BXSearchExpression.Node
		{
			public string Phrase;
			public List<string> Stems;

			public PhraseNode(string phrase, string lang)
				: base(NodeType.Phrase)
			{
				Phrase = BXStringUtility.CompactWhitespace(phrase).Trim();
				Stems = new List<string>();
				foreach (string word in BXSearchLanguages.ScanWords(lang, Phrase).Keys)
				{
					if (!BXSearchLanguages.IsStopWord(lang, word))
						Stems.Add(BXSearchLanguages.StemWord(lang, word));
				}
			}
		}

		private class GroupNode : BXSearchExpression.Node
		{
			public List<Node> Nodes;

			public GroupNode(bool and, List<Node> children)
				: base(and ? BXSearchExpression.NodeType.And : BXSearchExpression.NodeType.Or)
			{
				Nodes = children ?? new List<Node>();
			}
		}

		private class Option
		{
			public string Token;
			public TokenType TokenType;
			public bool EndsWithAlpha;

			public Option(string token, TokenType tokenType, bool endsWithAlpha)
			{
				this.Token = token;
				this.TokenType = tokenType;
				this.EndsWithAlpha = endsWithAlpha;
			}
		}

		/// <summary>
		/// Generates the whole condition in its constructor by walking the tree into s, and
		/// ToString returns it. Each clause tests contentIdParam against a subquery on
		/// b_Search_ContentStemIndex. Every value enters through a new parameter from the
		/// generator, and words records what each parameter stands for.
		/// </summary>
		private class SqlBuilder
		{
			private Node node;
			private string lang;
			private string contentParam;
			private string contentIdParam;
			private BXSearchParameterGenerator paramName;
			private SqlParameterCollection paramCollection;
			private Dictionary<string, BXSearchWordInfo> words;
			private Dictionary<string, double> stemLimits;
			private StringBuilder s = new StringBuilder();
			/// <summary>
			/// Reused by ProcessFlat for the phrases of the group being merged.
			/// </summary>
			private List<string> flatPhrasesTemp = new List<string>();

			public SqlBuilder(Node node, string lang, string contentParam, string contentIdParam, SqlParameterCollection paramCollection, BXSearchParameterGenerator paramNameGenerator, Dictionary<string, double> stemLimits, Dictionary<string, BXSearchWordInfo> words)
			{
				this.node = node;
				this.lang = lang;
				this.contentParam = contentParam;
				this.contentIdParam = contentIdParam;
				this.paramName = paramNameGenerator;
				this.paramCollection = paramCollection;
				this.words = words;
				this.stemLimits = stemLimits;
				this.BuildNode(node);
			}

			public override string ToString()
			{
				return s.ToString();
			}

			private void BuildNode(Node n)
			{
				int start = this.s.Length;
				switch (n.Type)
				{
					case BXSearchExpression.NodeType.Stem:
						this.BuildStemNode((StemNode)n);
						break;
					case BXSearchExpression.NodeType.Phrase:
						this.BuildPhraseNode((PhraseNode)n);
						break;
					case BXSearchExpression.NodeType.Or:
					case BXSearchExpression.NodeType.And:
						this.BuildGroupNode((GroupNode)n);
						break;
				}
				// NOT is added only when the node produced text, so a node that emits nothing
				// leaves no dangling NOT.
				if (start != this.s.Length && n.IsNot)
					s.Insert(start, "NOT ");
			}

			/// <summary>
			/// Emits contentId IN (subquery for one stem). AND frequency &gt; limit is added only
			/// when a positive limit was cached for the stem.
			/// </summary>
			private void BuildStemNode(StemNode n)
			{
				string param = paramName.Next();
				paramCollection.Add(param, System.Data.SqlDbType.NVarChar).Value = n.Stem;
				var bAdd = new BXSearchWordInfo(n.Stem, false, true);

				s.Append(contentIdParam);
				s.Append(" IN (SELECT contentId FROM b_Search_ContentStemIndex WHERE languageId = @languageId AND stem = ");
				s.Append(param);
				double limit;
				if (stemLimits != null && stemLimits.TryGetValue(n.Stem, out limit) && limit > 0.0)
				{
					s.Append(" AND frequency > ");
					string plimit = paramName.Next();
					s.Append(plimit);
					paramCollection.Add(plimit, System.Data.SqlDbType.Float).Value = limit;
				}
				s.Append(")");
				if (words != null)
					words[param] = bAdd;
			}

			/// <summary>
			/// Matches the phrase in two steps. The subquery finds content holding its stems, and a
			/// LIKE on contentParam, with the wildcard-escaped phrase between % signs, checks the
			/// wording. With more than one stem, GROUP BY plus HAVING COUNT equal to the stem count
			/// keeps only content whose matching row count equals that number.
			/// </summary>
			private void BuildPhraseNode(PhraseNode n)
			{
				if (n.Stems.Count <= 0)
					return;

				s.Append(contentIdParam);
				s.Append(" IN (SELECT contentId FROM b_Search_ContentStemIndex WHERE languageId = @languageId AND stem IN (");
				bool first = true;
				// Ends up as the smallest positive cached limit below 1.0. For limits 0.4 and 0.7
				// the filter is frequency > 0.4; with no such limit the filter is left out.
				double limit = 1.0;
				string paramS;
				double tstemLimit;
				foreach (string stem in n.Stems)
				{
					if (!first)
						s.Append(",");
					else
						first = false;
					paramS = paramName.Next();
					paramCollection.Add(paramS, System.Data.SqlDbType.NVarChar).Value = stem;
					s.Append(paramS);
					if (stemLimits != null && stemLimits.TryGetValue(stem, out tstemLimit))
					{
						if (tstemLimit > 0.0 && tstemLimit < limit)
							limit = tstemLimit;
					}
					if (this.words != null)
						this.words[paramS] = new BXSearchWordInfo(stem, false, false);
				}
				s.Append(")");
				string plimit;
				if (limit > 0.0 && limit < 1.0)
				{
					s.Append(" AND frequency > ");
					plimit = paramName.Next();
					s.Append(plimit);
					paramCollection.Add(plimit, System.Data.SqlDbType.Float).Value = limit;
				}
				if (n.Stems.Count > 1)
				{
					s.Append(" GROUP BY contentId HAVING COUNT(contentId) = ");
					plimit = paramName.Next();
					s.Append(plimit);
					paramCollection.Add(plimit, System.Data.SqlDbType.Int).Value = n.Stems.Count;
				}
				string param = paramName.Next();
				s.AppendFormat(") AND {0} LIKE {1} ESCAPE '\\'", (object)contentParam, (object)param);
				paramCollection.Add(param, System.Data.SqlDbType.NVarChar).Value = '%' + BXStringUtility.WildcardEncode(n.Phrase) + '%';
				if (this.words != null)
					this.words[param] = new BXSearchWordInfo(n.Phrase, true, true);
			}

			private void BuildGroupNode(GroupNode n)
			{
				// A single child is emitted directly, without parentheses or connectors.
				if (n.Nodes.Count == 1)
				{
					this.BuildNode(n.Nodes[0]);
					return;
				}
				if (this.CheckFlat(n))
				{
					ProcessFlat(n);
				}
				else
				{
					int numClauses = 0;
					int openPos = s.Length;
					int pos1;

					foreach (Node child in n.Nodes)
					{
						pos1 = s.Length;
						BuildNode(child);
						if (pos1 != s.Length)
						{
							// A connector goes in only when this child emitted text and an earlier
							// child did too, so empty children leave no stray AND or OR.
							if (numClauses > 0)
								s.Insert(pos1, n.Type == NodeType.And ? " AND " : " OR ");
							numClauses++;
						}
					}
					if (numClauses >= 2)
					{
						s.Insert(openPos, '(');
						s.Append(')');
					}
				}
			}

			/// <summary>
			/// Merges a flat group into one subquery whose stem IN list holds every distinct stem
			/// of the group and its nested groups. For AND, HAVING COUNT equal to the number of
			/// distinct stems keeps content matching them all. For OR no grouping is added, so any
			/// stem suffices. Phrases met along the way are checked afterwards with LIKE clauses.
			/// For AND(A, phrase with stems B and C) this gives stems A, B and C with COUNT = 3,
			/// plus one LIKE for the phrase.
			/// </summary>
			private void ProcessFlat(GroupNode n)
			{
				int numClauses = 0;
				double limit = 1.0;

				this.flatPhrasesTemp.Clear();

				string param;
				BXSearchWordInfo bAdd;
				double stemLimit;

				// FillStems is lazy and adds phrases to flatPhrasesTemp as it is enumerated, so
				// that list is complete only after this loop ends.
				foreach (string stem in System.Linq.Enumerable.Distinct(this.FillStems(n, this.flatPhrasesTemp)))
				{
					if (numClauses == 0)
					{
						s.Append(contentIdParam);
						s.AppendFormat(" IN (SELECT contentId FROM b_Search_ContentStemIndex WHERE languageId = @languageId AND ");
						s.Append("stem IN (");
					}
					else
					{
						s.Append(",");
					}
					param = this.paramName.Next();
					this.paramCollection.Add(param, System.Data.SqlDbType.NVarChar).Value = (object)stem;
					bAdd = new BXSearchWordInfo(stem, false, true);
					if (this.words != null)
						this.words[param] = bAdd;
					s.Append(param);
					// Unlike in BuildPhraseNode, a cached 0.0 can become the minimum here. The
					// frequency filter below is then left out for the whole group.
					if (this.stemLimits != null && this.stemLimits.TryGetValue(stem, out stemLimit) && limit > stemLimit)
						limit = stemLimit;
					numClauses++;
				}
				if (numClauses == 0)
					return;

				s.Append(")");

				string plimit;
				if (limit > 0.0 && limit < 1.0)
				{
					s.Append(" AND frequency > ");
					plimit = this.paramName.Next();
					s.Append(plimit);
					this.paramCollection.Add(plimit, System.Data.SqlDbType.Float).Value = (object)limit;
				}
				if (n.Type == NodeType.And)
				{
					s.Append(" GROUP BY contentId HAVING COUNT(contentId) = ");
					s.Append(numClauses);
				}
				s.Append(")");

				if (flatPhrasesTemp.Count == 0)
					return;

				s.Append(" AND (");
				for (int i = 0; i < flatPhrasesTemp.Count; i++)
				{
					if (i > 0)
						s.Append(n.Type == NodeType.And ? " AND " : " OR ");
					param = this.paramName.Next();
					s.AppendFormat("{0} LIKE {1} ESCAPE '\\'", (object)this.contentParam, (object)param);
					this.paramCollection.Add(param, System.Data.SqlDbType.NVarChar).Value = (object)string.Concat('%', BXStringUtility.WildcardEncode(flatPhrasesTemp[i]), '%');
				}
				s.Append(")");
			}

			/// <summary>
			/// Yields stems depth-first in tree order, possibly repeated across children;
			/// ProcessFlat removes the duplicates.
			/// </summary>
			IEnumerable<string> FillStems(GroupNode n, List<string> phrases)
			{
				foreach (Node node in n.Nodes)
				{
					if (node.Type == NodeType.Stem)
					{
						yield return ((StemNode)node).Stem;
					}
					else if (node.Type == NodeType.Phrase)
					{
						PhraseNode pn = (PhraseNode)node;
						foreach (string s in pn.Stems)
							yield return s;

						(phrases ?? (phrases = new List<string>())).Add(pn.Phrase);
					}
					else if (node.Type == NodeType.Or || node.Type == NodeType.And)
					{
						foreach (string s in FillStems((GroupNode)node, phrases))
							yield return s;
					}
				}
			}

			/// <summary>
			/// Decides whether ProcessFlat may emit n. Any negated child prevents merging, since a
			/// single IN list cannot express exclusion. A group with no children counts as flat.
			/// AND(A, AND(B, C)) is flat, while OR(A, AND(B, C)) is not.
			/// </summary>
			private bool CheckFlat(GroupNode n)
			{
				foreach (Node c in n.Nodes)
				{
					if (c.IsNot)
						return false;
					// Only stems, phrases under AND and groups of the same kind merge into one stem
					// list; a group of the other kind or a phrase under OR keeps its own clause.
					if (c.Type != NodeType.Stem)
						if (c.Type != NodeType.Phrase || (n.Type != NodeType.And))
							if (c.Type != n.Type || !this.CheckFlat((GroupNode)c))
								return false;
				}
				return true;
			}
		}
		enum NodeType
		{
			Or, And, Stem, Phrase
		}

		enum TokenType
		{
			End, Word, Phrase, And, Or, Not, LeftParenthesis, RightParenthesis
		}
	}

	/// <summary>
	/// Describes what a generated parameter carries: the stem or phrase text, whether it is a
	/// phrase, and whether it should be highlighted. The constructor takes isPhrase before
	/// highlight, the reverse of the field order.
	/// </summary>
	struct BXSearchWordInfo
	{
		public string Value;
		public bool Highlight;
		public bool IsPhrase;

		public BXSearchWordInfo(string value, bool isPhrase, bool highlight)
		{
			this.Value = value;
			this.IsPhrase = isPhrase;
			this.Highlight = highlight;
		}
	}
}
