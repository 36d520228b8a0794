/*
 * Splits a command line into positional arguments, dash-prefixed options and a trailing
 * redirection part, then substitutes $name variables inside the arguments. The constructor does
 * all the work in one pass. A character loop tracks what kind of word is being built (ArgState),
 * which quote is open and whether a backslash escape is pending. Each finished word goes through
 * AddWithArg or AddNoArg, so AllTokens keeps both kinds in input order. After the loop, arguments
 * holding '$' are expanded against the supplied dictionary, and FindOptionValue later reads "name"
 * or "name=value" options from the stored list.
 */
using System;
using System.Text;
using System.Collections.Generic;

internal class CommandLineParser
{
    /// <summary>
    /// The raw input, copied before parsing; variable expansion never changes it.
    /// </summary>
    private string m_text;

    /// <summary>
    /// Positional words in input order, exposed as Arguments and rewritten in place by variable
    /// expansion.
    /// </summary>
    private List<string> m_witharg;
    /// <summary>
    /// Options stored without their dashes: each letter of a short group separately, and a long
    /// option as its whole text, e.g. "--out=a" gives "out=a".
    /// </summary>
    private List<string> m_noarg;
    /// <summary>
    /// Every argument and option in the order added; expansion does not touch it, so it keeps the
    /// unexpanded argument text.
    /// </summary>
    private List<string> m_tokens;

    /// <summary>
    /// Everything from the first unquoted '&gt;' or '|' to the end of input, including that
    /// character, e.g. "ls | more" gives "| more"; stays null when there is none.
    /// </summary>
    private string m_redirOutput;

    /// <summary>
    /// None means between words; PipeSeparator is entered at the first unquoted '&gt;' or '|' and
    /// is never left again.
    /// </summary>
    private enum ArgState
    {
        None,
        Argument,
        ShortOption,
        LongOption,
        QuotedWord,
        PipeSeparator,
    }

    public string CommandLine
    {
        get { return m_text; }
    }

    public List<string> Arguments
    {
        get { return m_witharg; }
    }

    public List<string> Options
    {
        get { return m_noarg; }
    }

    public List<string> AllTokens
    {
        get { return m_tokens; }
    }

    public string PipeCommand
    {
        get { return m_redirOutput; }
    }

    /// <summary>
    /// Returns a value for the first option that equals name (giving "") or starts with name
    /// followed by '=' (giving the rest). With options "v" and "out=a.txt", "v" gives "", "out"
    /// gives "a.txt", and "o" passes over "out=a.txt" because the next char is 'u', not '='. No
    /// match or a null name gives null.
    /// </summary>
    public string FindOptionValue(string name)
    {
        if (name == null)
            return null;

        foreach (string token in m_noarg)
        {
            if (token.StartsWith(name))
            {
                if (token.Length == name.Length)
                    return "";
                if (token[name.Length] == '=')
                    return token.Substring(name.Length + 1);
            }
        }

        return null;
    }

    /// <summary>
    /// Every token goes through one of these two helpers, which keep the typed list and AllTokens
    /// in step.
    /// </summary>
    private void AddWithArg(string token)
    {
        m_witharg.Add(token);
        m_tokens.Add(token);
    }

    private void AddNoArg(string token)
    {
        m_noarg.Add(token);
        m_tokens.Add(token);
    }

    /// <summary>
    /// A null string becomes a null builder, so the main constructor raises the
    /// ArgumentNullException.
    /// </summary>
    public CommandLineParser(string text, Dictionary<string, string> values, bool parseOptions) : this(text != null ? new StringBuilder(text) : null, values, parseOptions)
    {
    }

    /// <summary>
    /// With parseOptions false, '-' is an ordinary character and no option is ever produced.
    /// </summary>
    public CommandLineParser(StringBuilder text, Dictionary<string, string> values, bool parseOptions)
    {
        if (text == null)
            throw new ArgumentNullException(StringLookup.GetString(29800));

        if (values == null)
            throw new ArgumentNullException(StringLookup.GetString(115335));

        m_text = text.ToString();

        m_witharg = new List<string>();
        m_noarg = new List<string>();
        m_tokens = new List<string>();

        ArgState state = ArgState.None;
        // 0 outside quotes, 1 inside single quotes, 2 inside double quotes.
        int instate_notquote = 0;
        // Set by a backslash: the backslash itself is dropped and the next character is taken as
        // plain text.
        bool instate_escape = false;
        StringBuilder val = new StringBuilder();

        // divide to items

        for (int i = 0; i < text.Length; i++)
        {
            // read char

            char ch = text[i];
            if (ch < 0x20 && ch != '\t') continue; // control character
            // A tab is treated as a space, so it separates words.
            if (ch == '\t') ch = ' ';
            char chclass;

            // escape mode (after backslash)

            if (instate_escape)
            {
                instate_escape = false;
                // 'a' routes the escaped character to the default branch, so an escaped quote,
                // space, dash or '>' becomes literal text.
                chclass = 'a';
            }
            else
                chclass = ch;

            switch (chclass)
            {
                case '\\':

                    instate_escape = true;
                    continue;

                case '\"':
                case '\'':

                    // A word that starts with a quote is an argument even if it stays empty: ""
                    // followed by a space adds an empty argument.
                    if (state == ArgState.None) state = ArgState.Argument;

                    int chq = (ch == '\"') ? 2 : 1;

                    // no quoting -> begin quoting

                    if (instate_notquote == 0)
                    {
                        instate_notquote = chq;
                        // After a single dash, a quote stops one-letter option splitting, so the
                        // following letters collect in val instead of each becoming an option.
                        if (state == ArgState.ShortOption) state = ArgState.QuotedWord;
                        break;
                    }

                    // when there is diferent quoting, write as is (no parsing)

                    if (instate_notquote != chq)
                    {
                        // Inside "it's" the apostrophe is kept as text.
                        val.Append(ch);
                        break;
                    }

                    // when there is next the same char, write once (duplication is escape char)

                    if ((i + 1 < text.Length) && (text[i + 1] == ch))
                    {
                        // A doubled quote yields one literal quote: 'it''s' gives it's.
                        i++;
                        val.Append(ch);
                        break;
                    }

                    // end quoting

                    instate_notquote = 0;
                    break;

                case '-':

                    if (parseOptions == false) goto default;

                    // at the beginning of a word -> begin option

                    if (state == ArgState.None)
                    {
                        // "--" starts a long option; both dashes are consumed so val begins with
                        // the name.
                        if (i < text.Length - 1 && text[i + 1] == ch)
                        {
                            state = ArgState.LongOption;
                            i++;
                            continue;
                        }

                        // A single dash makes each following letter its own option: "-ab" gives
                        // "a" and "b".
                        state = ArgState.ShortOption;
                        break;
                    }

                    // inside a word, write it

                    val.Append(ch);
                    break;

                case ' ':
                case '>':
                case '|':

                    // separators and pipe

                    if (instate_notquote > 0)
                    {
                        // Separators inside quotes stay in the word.
                        val.Append(ch);
                        break;
                    }

                    // Once redirection has begun, spaces and further '>' or '|' are just text of
                    // the pipe command.
                    if (state == ArgState.PipeSeparator)
                    {
                        val.Append(ch);
                        break;
                    }

                    // Only Argument and LongOption words are flushed here; a short-option group
                    // has already added its letters, and repeated spaces flush nothing.
                    if (state == ArgState.Argument)
                        AddWithArg(val.ToString());

                    else if (state == ArgState.LongOption)
                        AddNoArg(val.ToString());

                    val.Length = 0;

                    if (ch == '>' || ch == '|')
                    {
                        state = ArgState.PipeSeparator;
                        // The '>' or '|' itself begins the pipe command text.
                        val.Append(ch);
                        break;
                    }

                    state = ArgState.None;
                    break;

                default:

                    if (state == ArgState.None) state = ArgState.Argument;

                    // Each letter after a single dash is added as a separate option at once.
                    if (state == ArgState.ShortOption)
                        AddNoArg(ch.ToString());

                    else
                        val.Append(ch);

                    break;
            }
        }

        // At the end only a non-empty word is flushed, so a trailing "" adds no argument, unlike
        // one followed by a space. The pipe command is stored only here.
        if (val.Length > 0)
        {
            if (state == ArgState.Argument)
                AddWithArg(val.ToString());

            else if (state == ArgState.LongOption)
                AddNoArg(val.ToString());

            else if (state == ArgState.PipeSeparator)
                m_redirOutput = val.ToString();
        }

        // expand variables

        if (values != null)
        {
            for (int i = 0; i < m_witharg.Count; i++)
            {
                string sitem = m_witharg[i];
                // Arguments without '$' keep their exact text.
                if (sitem.IndexOf('$') < 0) continue;

                // Quoted arguments can hold spaces; each space-separated piece is expanded on its
                // own.
                string[] items = sitem.Split(' ');
                bool changedtoken = false;

                for (int j = 0; j < items.Length; j++)
                {
                    string token = items[j];

                    // Pieces shorter than two characters, such as a lone "$", cannot hold a name.
                    if (token.Length < 2)
                        continue;

                    int n = 0;
                    while (true)
                    {
                        n = token.IndexOf('$', n);

                        // marker not found

                        if (n < 0) break;

                        // scan to the end of variable name, valid characters are: a-z, A-Z, 0-9, ?, _

                        int m;
                        for (m = n + 1; m < token.Length; m++)
                        {
                            char nchar = StringUtilities.ToLowerChar(token[m]);
                            if (!((nchar >= 'a' && nchar <= 'z') || (nchar >= '0' && nchar <= '9') || nchar == '?' || nchar == '_')) break;
                        }

                        // name not found

                        int len = m - n - 1;
                        // A '$' not followed by a name character, as in "$$" or "$/", is kept, and
                        // the search resumes after it.
                        if (len <= 0)
                        {
                            n++;
                            continue;
                        }

                        // An unknown name also counts as a change; it then expands to "".
                        changedtoken = true;

                        // expand to the value

                        string name = token.Substring(n + 1, len);
                        string val2;
                        // The name is looked up as written in the token; a missing name becomes
                        // "".
                        if (!values.TryGetValue(name, out val2)) val2 = "";

                        token = token.Substring(0, n) + val2 + token.Substring(m);
                        // The search resumes after the inserted value, so a '$' inside a value is
                        // never expanded. Example: "$HOME/x" with HOME="/u" gives "/u/x", and n
                        // becomes 2.
                        n = n + val2.Length;
                    }

                    items[j] = token;
                }

                // Arguments with no expansion are not re-joined and keep their original text.
                if (changedtoken == false) continue;

                // remove arguments that expanded to nothing

                if (items.Length == 1 && items[0] == "")
                {
                    // Only a one-piece argument that expanded to "" is removed. i-- keeps the next
                    // argument, now shifted down, from being skipped.
                    m_witharg.RemoveAt(i);
                    i--;
                    continue;
                }

                // re-create whole command if some variable expansion

                m_witharg[i] = String.Join(StringLookup.GetString(28892), items);
            }
        }
    }
}
