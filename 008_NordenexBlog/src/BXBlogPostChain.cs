using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Nordenex.CommunicationUtility;

namespace Nordenex.Blog
{
  /// <summary>Represents a chain of blog post message processors.</summary>
  public class BXBlogPostChain : IBXBlogPostProcessor
  {
    private Boolean enableCut = true;

    private BXBlogCutTagProcessor cutProcessor;
    private BXBlogPreviewTagProcessor previewProcessor;
    private BXBBCodeProcessor bbCode;
    private BXStandardBBCodeSet bbCodeSet;
    private BXTextUrlProcessor textUrl;
    private BXWordBreakingProcessor wordBreaking;
    private BXHtmlEncodingProcessor htmlEncoding;
    private BXLineBreakingProcessor lineBreaking;
    private Regex codeStripper;

    private IBXBBCodeTagFilter cutFilter;
    private Uri parentUrl;

    /// <summary>Creates an instance of the <c>BXBlogPostChain</c> class.</summary>
    public BXBlogPostChain()
    {
      bbCodeSet = new BXStandardBBCodeSet();
      // adding blog specific tags
      bbCodeSet.AddProcessor("quote", new BXBBCodeSimpleTagProcessor("quote", true, "<table class=\"blog-quote\" cellspacing=\"0\"><tr><th>" + BXBlogModule.GetMessage("BBCode", "Header.Quote") + "</th></tr><tr><td>", "</td></tr></table>", false, false));
      // "{0}" receives the class attribute built in codeProcessor_ProcessOption, or nothing when
      // there is no known language.
      var codeProcessor = new BXBBCodeSimpleTagProcessor("code", true, "<div class=\"blog-code-box\"><pre{0}>", "</pre></div>", true, true);
      bbCodeSet.AddProcessor("code", codeProcessor);
      codeProcessor.ProcessOption += codeProcessor_ProcessOption;
      cutProcessor = new BXBlogCutTagProcessor();
      bbCodeSet.AddProcessor("cut", cutProcessor);
      previewProcessor = new BXBlogPreviewTagProcessor();
      bbCodeSet.AddProcessor("preview", previewProcessor);
      bbCodeSet.AddProcessor("video", new BXBBCodeVideoTagProcessor("video", "blog-video"));
      bbCodeSet.AddProcessor("audio", new BXBBCodeAudioTagProcessor("audio", "blog-audio"));
      // creating BBCode processing chain
      bbCode = new BXBBCodeProcessor(bbCodeSet);
      textUrl = new BXTextUrlProcessor();
      // Words longer than 15 characters are split by default; MaxWordLength changes this.
      wordBreaking = new BXWordBreakingProcessor(15);
      htmlEncoding = new BXHtmlEncodingProcessor();
      lineBreaking = new BXLineBreakingProcessor();
      // Order matters: BB code runs first on raw text, then URLs are found, long words are split,
      // HTML is encoded and line breaks are converted last.
      bbCode.Next = textUrl;
      textUrl.Next = wordBreaking;
      wordBreaking.Next = htmlEncoding;
      htmlEncoding.Next = lineBreaking;
    }
    /// <summary>Creates an instance of the <c>BXBlogPostChain</c> class with the specified blog settings.</summary>
    /// <param name="settings">Blog settings.</param>
    /// <remarks>The <paramref>settings</paramref> parameter is ignored. It is specified for future use.</remarks>
    public BXBlogPostChain(BXBlog settings)
      : this()
    {
    }

    /// <summary>Gets or sets a flag indicating whether BB code processing is enabled.</summary>
    public Boolean EnableBBCode
    {
      get { return bbCode.Enabled; }
      set { bbCode.Enabled = value; }
    }
    /// <summary>Gets or sets a flag indicating whether emoticon processing is enabled. The value is: <c>false</c></summary>
    public Boolean EnableEmoticons
    {
      get { return false; }
      set { }
    }
    /// <summary>Gets or sets a flag indicating whether processing of the <c>cut</c> and <c>preview</c> tags is enabled.</summary>
    public Boolean EnableCut
    {
      get { return enableCut; }
      set
      {
        if (enableCut == value)
          return;
        // The same filter instance is added and removed, so Remove finds the one that was added
        // earlier.
        if (value)
          bbCodeSet.Filters.Remove(cutFilter);
        else
          bbCodeSet.Filters.Add(cutFilter ?? (cutFilter = new BXBBCodeTagDenyFilter("cut", "preview")));
        enableCut = value;
      }
    }
    /// <summary>Gets or sets a flag indicating whether the contents of the <c>cut</c> tag should be hidden from the result.</summary>
    public Boolean HideCut
    {
      get { return cutProcessor.HideCut; }
      set
      {
        cutProcessor.HideCut = value;
        // Preview content is shown exactly when cut content is hidden.
        previewProcessor.Show = value;
      }
    }

    /// <summary>Gets or sets the maximum allowed length of a word or a character sequence. Exceeding words will be split with hyphens.</summary>
    public Int32 MaxWordLength
    {
      get { return wordBreaking.MaxLength; }
      set { wordBreaking.MaxLength = value; }
    }
    /// <summary>Gets or sets the URI of the blog post, relative to which the relative URIs occurring within the message being processed should be resolved.</summary>
    public Uri ParentUrl
    {
      get { return parentUrl; }
      set
      {
        parentUrl = value;
        textUrl.ParentUrl = parentUrl;
        // Both URL detection and BB code tags resolve relative URIs against the same parent.
        bbCodeSet.ParentUrl = parentUrl;
      }
    }

    /// <summary>Occurs when the opening tag markup of the <c>cut</c> tag is rendered, allowing to provide custom stylesheets and scripts to form custom markup for displaying hidden or collpased content.</summary>
    public event EventHandler<BXBlogCutTagEventArgs> RenderBeginCut
    {
      add { cutProcessor.RenderBeginCut += value; }
      remove { cutProcessor.RenderBeginCut -= value; }
    }
    /// <summary>Occurs when the closing tag markup of the <c>cut</c> tag is rendered, allowing to provide custom stylesheets and scripts to form custom markup for displaying hidden or collpased content.</summary>
    public event EventHandler<BXBlogCutTagEventArgs> RenderEndCut
    {
      add { cutProcessor.RenderEndCut += value; }
      remove { cutProcessor.RenderEndCut -= value; }
    }
    /// <summary>Occurs when the contents of a <c>cut</c> tag are hidden from the message, allowing to provide custom stylesheets and scripts to form custom markup for displaying hidden or collpased content.</summary>
    public event EventHandler<BXBlogCutTagEventArgs> RenderHideCut
    {
      add { cutProcessor.RenderHideCut += value; }
      remove { cutProcessor.RenderHideCut -= value; }
    }

    /// <summary>Applies message processors to a string.</summary>
    /// <param name="input">Input message to be processed.</param>
    /// <param name="writer">Output writer where the processed content will be written.</param>
    public void Process(String input, System.IO.TextWriter writer)
    {
      // Empty or null input writes nothing.
      if (String.IsNullOrEmpty(input))
        return;

      bbCode.Process(input, writer);
    }
    /// <summary>Applies message processors to a string.</summary>
    /// <param name="input">Input message to be processed.</param>
    /// <returns>The processed output.</returns>
    public String Process(String input)
    {
      // Null or empty input is returned unchanged; null stays null.
      if (String.IsNullOrEmpty(input))
        return input;

      using (var writer = new System.IO.StringWriter())
      {
        bbCode.Process(input, writer);
        return writer.ToString();
      }
    }
    /// <summary>Corrects BB code in the specified input string.</summary>
    /// <param name="input">Input message to be processed.</param>
    /// <returns>The processed output.</returns>
    public String CorrectBBCode(String input)
    {
      // When BB code is disabled the input is returned as is.
      if (!EnableBBCode)
        return input;

      return bbCode.Correct(input);
    }
    /// <summary>Removes BB code tags from input string.</summary>
    public String StripBBCode(String input)
    {
      if (String.IsNullOrEmpty(input))
        return input;

      // ініціалізація регулярного вираза
      if (codeStripper == null)
      {
        var builder = new StringBuilder();
        builder.Append("\\[(/)?(?:");
        builder.Append(Regex.Escape("*"));
        foreach (var tagName in bbCode.BBCodeSet.GetTagNames())
        {
          builder.Append('|');
          builder.Append(Regex.Escape(tagName));
        }
        // Only opening tags may carry an "=option"; e.g. "[url=x]a[/url]" becomes "a", and
        // "[/url=x]" is left as it is.
        builder.Append(@")(?(1)|(?:=[^\]]+)?)\]");
        // Matching ignores case, so "[B]" and "[b]" are both removed.
        codeStripper = new Regex(builder.ToString(), RegexOptions.IgnoreCase);
      }
      // виконання видалення тегів
      return codeStripper.Replace(input, String.Empty);
    }

    void codeProcessor_ProcessOption(object sender, BXBBCodeTagProcessOptionEventArgs e)
    {
      // An unknown alias gives null, which leaves the class attribute out.
      var language = BXBBCodeCodeBlockTagProcessor.ResolveLanguageAlias(e.Option);
      // The language name is HTML-encoded before it is placed inside the attribute.
      e.FormatParameters = new object[] { language != null ? " class=\"" + HttpUtility.HtmlEncode(language) + "\"" : null };
    }
    String IBXBlogPostProcessor.ConvertToText(String input)
    {
      // Plain text for this interface is the input with BB code tags removed; nothing is
      // HTML-encoded.
      return StripBBCode(input);
    }
  }
}
