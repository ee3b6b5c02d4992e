/*
 * Evaluates one-line spreadsheet-style formulas that operators type into generation rules, turning
 * them into a single text result. TryEvaluate first runs Tokenize over the whole string, then
 * hands the token list to a fresh Parser, which evaluates while it parses by recursive descent.
 * Field references go to the caller's resolver, and function calls go to CallFunction's built-in
 * set. All failures inside the language are raised as ExpressionException, which TryEvaluate turns
 * into a false return. The clock is captured once per evaluation, so every today() and now() call
 * in one formula sees the same instant.
 */
using System.Globalization;
using System.Text;

namespace BelreLia.Core.Scripting;

/// <summary>
/// "业务级公式引擎"：编号/拼写/扫描/格式化这些前缀后缀藏的逻辑，大多是"几个字段拼起来
/// + 做点数学 + 给日期加个偏移"。这里就是那层 Excel/WPS 式的表达式语言——操作者在生成规则
/// 的一格里填 `padleft({序号}, 3) + "-" + today("yyyyMMdd")` 这种公式。
/// </summary>
public static class ExpressionEvaluator
{
    /// <summary>解析并求值；任何一处 `{xxx}` 都来自 <paramref name="fieldResolver"/>，
    /// name(...) 由本类的内置函数集实现。
    /// clock 可注入（默认用当前时间）——让 today()/now() 在受控时钟下也可测可预期。</summary>
    public static bool TryEvaluate(string expression, Func<string, string> fieldResolver, out string result, DateTime? clock = null)
    {
        // On every failed path the out value is the untouched input, so a caller can fall back to
        // using it literally.
        result = expression;
        if (string.IsNullOrWhiteSpace(expression)) return false;
        try
        {
            var tokens = Tokenize(expression);
            if (tokens.Count == 0) return false;
            // The Parser holds a cursor into this token list, so a new one is built per call and
            // nothing is shared between evaluations.
            var parser = new Parser(tokens, fieldResolver, clock ?? DateTime.Now);
            var value = parser.ParseExpression();
            // Without this check a formula such as `1 2` would silently yield "1"; trailing tokens
            // make the whole formula invalid instead.
            parser.ExpectEnd();
            result = value.ToText();
            // Only ExpressionException is caught below, so an exception thrown by the field
            // resolver or by ApplyFormat still reaches the caller.
            return true;
        }
        catch (ExpressionException)
        {
            // 非法公式：不算表达式生效，交还上层走字面量/字段路径（宁可判失败也不胡猜）。
            return false;
        }
    }

    /// <summary>
    /// The one exception type the evaluator raises on purpose; TryEvaluate treats it as "not a
    /// valid formula".
    /// </summary>
    private sealed class ExpressionException(string message) : Exception(message);

    private enum TokenKind { Number, Text, Field, Name, Symbol, End }

    /// <summary>
    /// Number is filled only for Number tokens and is 0 for the other kinds; Text keeps the source
    /// spelling, or the decoded contents for strings and fields.
    /// </summary>
    private readonly record struct Token(TokenKind Kind, string Text, double Number);

    /// <summary>值：数字单独存一份，避免反复来回解析。</summary>
    private readonly struct Value
    {
        /// <summary>
        /// When this is true, _number holds the value and _text is empty; otherwise _text is the
        /// value and may still be read as a number on demand.
        /// </summary>
        private readonly bool _isNumber;
        private readonly double _number;
        private readonly string _text;

        private Value(bool isNumber, double number, string text)
        {
            _isNumber = isNumber;
            _number = number;
            _text = text;
        }

        public static Value Number(double n) => new(true, n, "");
        public static Value Text(string s) => new(false, 0, s ?? "");

        public bool IsNumber => _isNumber;

        public double AsNumber()
        {
            if (_isNumber) return _number;
            // Text is converted with invariant culture, so "3.5" works but "3,5" is rejected; an
            // empty string is not a number and throws.
            return double.TryParse(_text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                ? n
                : throw new ExpressionException($"`{_text}` 不是数字");
        }

        public bool AsBool()
        {
            // Any non-zero number counts as true, including negatives.
            if (_isNumber) return Math.Abs(_number) > double.Epsilon;
            // Text is false only when it is empty, "0", "false" or "no" (case-insensitive); "0.0"
            // or " " count as true.
            return !string.IsNullOrEmpty(_text) && _text != "0"
                   && !_text.Equals("false", StringComparison.OrdinalIgnoreCase)
                   && !_text.Equals("no", StringComparison.OrdinalIgnoreCase);
        }

        public string ToText() => _isNumber ? FormatNumber(_number) : _text;

        private static string FormatNumber(double n)
        {
            // Overflowing arithmetic such as 1e308*10 or 0.0/0-style results stops the formula
            // here rather than printing "Infinity" or "NaN".
            if (double.IsNaN(n) || double.IsInfinity(n)) throw new ExpressionException("数字溢出");
            // 整数就别带小数点（`ROUND(A/B)` 想要 "7" 而不是浮点里的 "6.99999999"）
            if (Math.Abs(n - Math.Round(n)) < 1e-9 && Math.Abs(n) < 1e15)
                return ((long)Math.Round(n)).ToString(CultureInfo.InvariantCulture);
            // Non-integers print with up to 12 decimals and no trailing zeros, so 2.5 gives "2.5"
            // and 1/3 gives "0.333333333333".
            return n.ToString("0.############", CultureInfo.InvariantCulture);
        }
    }

    // ----- 词法分析 -----

    private static List<Token> Tokenize(string input)
    {
        // The tokenizer makes a single left-to-right pass and throws on the first character it
        // cannot place.
        var tokens = new List<Token>();
        int i = 0;
        while (i < input.Length)
        {
            char c = input[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }

            if (c == '{')
            {
                // Field names cannot contain `}`: the token ends at the first closing brace, with
                // no nesting or escaping.
                int end = input.IndexOf('}', i + 1);
                if (end < 0) throw new ExpressionException("变量缺少 `}`");
                tokens.Add(new Token(TokenKind.Field, input.Substring(i + 1, end - i - 1), 0));
                i = end + 1;
                continue;
            }
            // Either quote style opens a string, and only the same character closes it, so "it's"
            // needs no escaping.
            if (c is '"' or '\'')
            {
                char quote = c;
                var sb = new StringBuilder();
                i++;
                while (i < input.Length)
                {
                    // A doubled quote inside a string is a literal quote: 'it''s' becomes it's.
                    if (input[i] == quote && i + 1 < input.Length && input[i + 1] == quote)
                    {
                        sb.Append(quote);
                        i += 2;
                        continue;
                    }
                    if (input[i] == quote) break;
                    sb.Append(input[i]);
                    i++;
                }
                // Reaching the end without a closing quote is an error instead of taking the rest
                // of the line as text.
                if (i >= input.Length) throw new ExpressionException("字符串缺少收尾引号");
                i++;
                tokens.Add(new Token(TokenKind.Text, sb.ToString(), 0));
                continue;
            }
            // A leading dot is allowed (".5"); the scan then takes every digit and dot, so "1.2.3"
            // is read as one token and fails TryParse.
            if (char.IsDigit(c) || (c == '.' && i + 1 < input.Length && char.IsDigit(input[i + 1])))
            {
                int start = i;
                while (i < input.Length && (char.IsDigit(input[i]) || input[i] == '.')) i++;
                string text = input[start..i];
                // 只支持十进制字面量
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
                    throw new ExpressionException($"无效数字：{text}");
                tokens.Add(new Token(TokenKind.Number, text, n));
                continue;
            }
            // char.IsLetter also accepts CJK characters, so names may be Chinese; the same token
            // kind covers keywords, literals and function names.
            if (char.IsLetter(c) || c == '_')
            {
                int start = i;
                while (i < input.Length && (char.IsLetterOrDigit(input[i]) || input[i] == '_')) i++;
                tokens.Add(new Token(TokenKind.Name, input[start..i], 0));
                continue;
            }

            switch (c)
            {
                case '<':
                    if (i + 1 < input.Length && input[i + 1] == '>') { tokens.Add(new Token(TokenKind.Symbol, "<>", 0)); i += 2; }
                    else if (i + 1 < input.Length && input[i + 1] == '=') { tokens.Add(new Token(TokenKind.Symbol, "<=", 0)); i += 2; }
                    else { tokens.Add(new Token(TokenKind.Symbol, "<", 0)); i++; }
                    break;
                case '>':
                    if (i + 1 < input.Length && input[i + 1] == '=') { tokens.Add(new Token(TokenKind.Symbol, ">=", 0)); i += 2; }
                    else { tokens.Add(new Token(TokenKind.Symbol, ">", 0)); i++; }
                    break;
                case '!':
                    if (i + 1 < input.Length && input[i + 1] == '=') { tokens.Add(new Token(TokenKind.Symbol, "!=", 0)); i += 2; }
                    else { tokens.Add(new Token(TokenKind.Symbol, "!", 0)); i++; }
                    break;
                // Both `=` and `==` produce the single "=" symbol, which is the only equality
                // spelling the parser checks.
                case '=':
                    // `==` 与 `=` 同义
                    if (i + 1 < input.Length && input[i + 1] == '=') { tokens.Add(new Token(TokenKind.Symbol, "=", 0)); i += 2; }
                    else { tokens.Add(new Token(TokenKind.Symbol, "=", 0)); i++; }
                    break;
                case '&':
                    // `&&` and `||` are rewritten to the keyword names, so the parser's and/or
                    // levels handle both spellings the same way.
                    if (i + 1 < input.Length && input[i + 1] == '&') { tokens.Add(new Token(TokenKind.Name, "and", 0)); i += 2; }
                    else throw new ExpressionException("非法字符 `&`");
                    break;
                case '|':
                    if (i + 1 < input.Length && input[i + 1] == '|') { tokens.Add(new Token(TokenKind.Name, "or", 0)); i += 2; }
                    else throw new ExpressionException("非法字符 `|`");
                    break;
                case '+' or '-' or '*' or '/' or '(' or ')' or ',' or '%' or ':':
                    tokens.Add(new Token(TokenKind.Symbol, c.ToString(), 0));
                    i++;
                    break;
                default:
                    throw new ExpressionException($"非法字符 `{c}`");
            }
        }
        // The trailing End token is always present, so Current never reads past the list and
        // ExpectEnd has something to test.
        tokens.Add(new Token(TokenKind.End, "", 0));
        return tokens;
    }

    // ----- 递归下降求值 -----
    //
    // 优先级（低 → 高）：or → and → not → 比较 → +,- → *,/,% → 一元正负 → 原子

    private sealed class Parser
    {
        private readonly List<Token> _tokens;
        private readonly Func<string, string> _fields;
        private readonly DateTime _clock;
        /// <summary>
        /// Index of the current token; only Advance moves it, and it never passes the End token.
        /// </summary>
        private int _pos;

        public Parser(List<Token> tokens, Func<string, string> fields, DateTime clock)
        {
            _tokens = tokens;
            _fields = fields;
            _clock = clock;
        }

        private Token Current => _tokens[_pos];
        private bool IsSymbol(string s) => Current.Kind == TokenKind.Symbol && Current.Text == s;
        /// <summary>
        /// Keywords and function names are matched case-insensitively, so AND, And and and are
        /// equal.
        /// </summary>
        private bool IsName(string s) => Current.Kind == TokenKind.Name && string.Equals(Current.Text, s, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Stopping at the last token keeps Current valid even if a rule advances at End.
        /// </summary>
        private void Advance() { if (_pos < _tokens.Count - 1) _pos++; }

        public void ExpectEnd()
        {
            if (Current.Kind != TokenKind.End)
                throw new ExpressionException($"多余的内容：`{Current.Text}`");
        }

        /// <summary>
        /// Entry point for a full expression; function arguments and parenthesised groups also
        /// re-enter here, so they may contain any operator.
        /// </summary>
        public Value ParseExpression() => ParseOr();

        private Value ParseOr()
        {
            var left = ParseAnd();
            // Both operands are always evaluated, so an error on the right side (division by zero,
            // a bad date) fails the formula even when the left side is already true.
            while (IsName("or"))
            {
                Advance();
                var right = ParseAnd();
                // Logical results are numbers 1 or 0, which print as "1" and "0" and can take part
                // in arithmetic.
                left = Value.Number(left.AsBool() || right.AsBool() ? 1 : 0);
            }
            return left;
        }

        private Value ParseAnd()
        {
            var left = ParseNot();
            while (IsName("and"))
            {
                Advance();
                var right = ParseNot();
                left = Value.Number(left.AsBool() && right.AsBool() ? 1 : 0);
            }
            return left;
        }

        private Value ParseNot()
        {
            // `not` sits below comparison, so `not {a} = 1` means not ({a} = 1); it recurses, so
            // `!!x` is a double negation.
            if (IsName("not") || IsSymbol("!"))
            {
                Advance();
                return Value.Number(ParseNot().AsBool() ? 0 : 1);
            }
            return ParseCompare();
        }

        private Value ParseCompare()
        {
            var left = ParseAdd();
            // A comparison is optional: if no comparison symbol follows, the sum is passed up
            // unchanged.
            if (Current.Kind != TokenKind.Symbol) return left;
            string op = Current.Text;
            if (op is not ("=" or "<>" or "!=" or ">" or ">=" or "<" or "<="))
                return left;
            // Only one comparison is taken per level, so `1 < 2 < 3` leaves `< 3` unread and
            // ExpectEnd rejects the formula.
            Advance();
            var right = ParseAdd();

            // 能比就按数值比，否则按文本比（`{day}>300`、`{name}="李"` 两种都成立）
            bool? result;
            // Both sides must parse as numbers for a numeric compare: "10" > "9" is true, while
            // "10" > "9a" falls to text comparison and is false.
            if (TryNumber(left, out double a) && TryNumber(right, out double b))
                result = op switch
                {
                    "=" => Math.Abs(a - b) < 1e-9,
                    "<>" or "!=" => Math.Abs(a - b) >= 1e-9,
                    "<" => a < b,
                    "<=" => a <= b,
                    ">" => a > b,
                    _ => a >= b,
                };
            else
            {
                // Ordinal comparison orders by UTF-16 code units, not by locale rules, so results
                // do not depend on the machine's culture.
                int c = string.CompareOrdinal(left.ToText(), right.ToText());
                result = op switch
                {
                    "=" => c == 0,
                    "<>" or "!=" => c != 0,
                    "<" => c < 0,
                    "<=" => c <= 0,
                    ">" => c > 0,
                    _ => c >= 0,
                };
            }
            // The result is always set by one of the branches above, so this yields 1 or 0.
            return Value.Number(result == true ? 1 : 0);
        }

        /// <summary>
        /// Unlike AsNumber this never throws: text that is not a number (including an empty field)
        /// reports false.
        /// </summary>
        private static bool TryNumber(Value v, out double n)
        {
            if (v.IsNumber) { n = v.AsNumber(); return true; }
            return double.TryParse(v.ToText(), NumberStyles.Float, CultureInfo.InvariantCulture, out n);
        }

        /// <summary>
        /// Field values arrive as text, so `{序号} + 1` is arithmetic when the field holds "41"
        /// (giving 42) but concatenation when it holds "A" (giving "A1").
        /// </summary>
        private Value ParseAdd()
        {
            var left = ParseMul();
            while (IsSymbol("+") || IsSymbol("-"))
            {
                string op = Current.Text;
                Advance();
                var right = ParseMul();
                // Subtraction has no text meaning, so both sides must be numeric; "A" - 1 ends the
                // formula with an error.
                if (op == "-")
                    left = Value.Number(left.AsNumber() - right.AsNumber());
                else if (TryNumber(left, out double a) && TryNumber(right, out double b))
                    left = Value.Number(a + b); // 两边都是数字才当算术加
                else
                    left = Value.Text(left.ToText() + right.ToText()); // 否则拼字符串
            }
            return left;
        }

        private Value ParseMul()
        {
            var left = ParseUnary();
            while (IsSymbol("*") || IsSymbol("/") || IsSymbol("%"))
            {
                string op = Current.Text;
                Advance();
                var right = ParseUnary();
                // Both operands must be numeric, with text converted as in AsNumber.
                double a = left.AsNumber(), b = right.AsNumber();
                // A divisor below double.Epsilon in magnitude counts as zero for both `/` and `%`;
                // `%` keeps the sign of the left operand, so -7 % 3 gives -1.
                left = op switch
                {
                    "*" => Value.Number(a * b),
                    "/" => Math.Abs(b) < double.Epsilon ? throw new ExpressionException("除数为 0") : Value.Number(a / b),
                    _ => Math.Abs(b) < double.Epsilon ? throw new ExpressionException("取余的除数为 0") : Value.Number(a % b),
                };
            }
            return left;
        }

        /// <summary>
        /// Unary signs bind tighter than `*`, and they chain: `--2` is 2 and `2 - -3` is 5.
        /// </summary>
        private Value ParseUnary()
        {
            // A minus forces a number, so -{x} fails when x is not numeric, while a plus passes
            // the operand through unchanged, even as text.
            if (IsSymbol("-")) { Advance(); return Value.Number(-ParseUnary().AsNumber()); }
            if (IsSymbol("+")) { Advance(); return ParseUnary(); }
            return ParsePrimary();
        }

        private Value ParsePrimary()
        {
            var token = Current;
            switch (token.Kind)
            {
                case TokenKind.Number:
                    Advance();
                    return Value.Number(token.Number);
                case TokenKind.Text:
                    Advance();
                    return Value.Text(token.Text);
                case TokenKind.Field:
                    Advance();
                    // Field values are always text here; numeric treatment is left to the operator
                    // that consumes them.
                    return Value.Text(ResolveField(token.Text));
                case TokenKind.Name:
                    // true / false / null 字面量
                    if (IsName("true")) { Advance(); return Value.Number(1); }
                    // true and false are just 1 and 0, and null is the empty text, which AsBool
                    // treats as false.
                    if (IsName("false")) { Advance(); return Value.Number(0); }
                    if (IsName("null")) { Advance(); return Value.Text(""); }

                    string fnName = token.Text;
                    Advance();
                    // A bare name that is not one of the three literals is only valid as a
                    // function call.
                    if (!IsSymbol("(")) throw new ExpressionException($"未知标识符 `{fnName}`");
                    Advance(); // (
                    var args = new List<Value>();
                    // `f()` yields an empty list; each argument is a full expression, so `if({a} >
                    // 1, "x", "y")` works.
                    if (!IsSymbol(")"))
                    {
                        args.Add(ParseExpression());
                        while (IsSymbol(","))
                        {
                            Advance();
                            args.Add(ParseExpression());
                        }
                    }
                    if (!IsSymbol(")")) throw new ExpressionException("函数调用缺少 `)`");
                    Advance();
                    // Arguments have all been evaluated before the call, so functions such as if
                    // receive values, not unevaluated branches.
                    return CallFunction(fnName, args);
                // Parentheses only group; the inner value keeps its number or text form.
                case TokenKind.Symbol when token.Text == "(":
                    Advance();
                    var inner = ParseExpression();
                    if (!IsSymbol(")")) throw new ExpressionException("缺少 `)`");
                    Advance();
                    return inner;
                default:
                    throw new ExpressionException($"无法解析：`{token.Text}`");
            }
        }

        /// <summary>`{姓名}` → 取已抓字段；`{姓名:格式}` → 取字段后再按冒号后的格式做格式化。
        /// 冒号两侧的空格都参与 trim——`{a: b}` 与 `{ a:b}` 写法识别为同一种。</summary>
        private string ResolveField(string token)
        {
            // Only the first colon splits, so the format part may itself contain colons, as in
            // `{时间:HH:mm}`.
            int colon = token.IndexOf(':');
            if (colon < 0) return _fields(token.Trim());

            string path = token[..colon].Trim();
            string format = token[(colon + 1)..].Trim();
            string raw = _fields(path);
            // An empty format after the colon (`{a:}`) returns the raw field value unformatted.
            return string.IsNullOrEmpty(format) ? raw : BelreLia.Core.DataSource.DataSourceService.ApplyFormat(raw, format);
        }

        private Value CallFunction(string name, List<Value> args)
        {
            // Function names are matched in lower case, so PADLEFT and PadLeft name the same
            // function.
            string fn = name.ToLowerInvariant();
            // A missing argument reads as "" through S and 0 through N, which is how optional
            // trailing arguments get their defaults.
            string S(int i) => i < args.Count ? args[i].ToText() : "";
            // N converts through AsNumber, so a non-numeric argument given in a numeric position
            // ends the formula with an error.
            double N(int i) => i < args.Count ? args[i].AsNumber() : 0;
            // Arity is checked before any argument is used; functions without a Need call accept
            // any count.
            void Need(int min, int max)
            {
                if (args.Count < min || args.Count > max)
                    throw new ExpressionException($"{fn}(…) 需要 {min}~{max} 个参数，实得 {args.Count} 个");
            }

            switch (fn)
            {
                // ---- 文本 ----
                case "upper": Need(1, 1); return Value.Text(S(0).ToUpperInvariant());
                case "lower": Need(1, 1); return Value.Text(S(0).ToLowerInvariant());
                case "trim": Need(1, 1); return Value.Text(S(0).Trim());
                case "len": Need(1, 1); return Value.Number(S(0).Length); // UTF-16 代码单元数，emoji 算两个
                case "substr":
                {
                    Need(2, 3);
                    string text = S(0);
                    // Positions are zero-based and rounded, so 1.6 becomes 2.
                    int start = (int)Math.Round(N(1));
                    if (start < 0) start = 0; // 负数抹成 0，超长钳到末尾
                    if (start > text.Length) start = text.Length;
                    // With two arguments the rest of the text is returned from start.
                    if (args.Count == 2) return Value.Text(text[start..]);
                    int len = (int)Math.Round(N(2));
                    if (len < 0) len = 0;
                    // The length is clamped to what is left: substr("ABCDEF", 2, 10) has start 2
                    // and len 4, giving "CDEF".
                    if (start + len > text.Length) len = text.Length - start;
                    return Value.Text(text.Substring(start, len));
                }
                case "left":
                {
                    Need(2, 2);
                    string text = S(0);
                    int len = (int)Math.Round(N(1));
                    if (len <= 0) return Value.Text("");
                    // A length at or beyond the text returns the whole text, so left("AB", 5) is
                    // "AB".
                    return Value.Text(len >= text.Length ? text : text[..len]);
                }
                case "right":
                {
                    Need(2, 2);
                    string text = S(0);
                    int len = (int)Math.Round(N(1));
                    if (len <= 0) return Value.Text("");
                    // right("ABCDEF", 2) takes the last two characters, "EF".
                    return Value.Text(len >= text.Length ? text : text[^len..]);
                }
                case "concat":
                {
                    var sb = new StringBuilder();
                    foreach (var a in args) sb.Append(a.ToText());
                    return Value.Text(sb.ToString());
                }
                case "padleft" or "padright":
                {
                    // `padleft({序号}, 6)` → 000001——流水号 / 序号补零的标配。
                    // 填充符取第 3 个参数（没给用 "0"，给了空串用空格）。
                    Need(2, 3);
                    string text = S(0);
                    int width = (int)Math.Round(N(1));
                    // The width is rounded like other integer arguments; a width of 0 or less
                    // leaves the text unchanged through the check below.
                    string fill = args.Count > 2 ? S(2) : "0";
                    if (fill.Length == 0) fill = " ";
                    if (text.Length >= width) return Value.Text(text); // 已经够宽原样（不截断）
                    // With "7", width 3 and fill "0", pad grows to "00" and padleft returns "007";
                    // with fill "ab", width 4 and text "x", pad grows to "abab" and is cut to
                    // "aba", giving "abax".
                    var pad = new StringBuilder();
                    while (text.Length + pad.Length < width) pad.Append(fill);
                    pad.Length = width - text.Length; // 填充符可能多字符，多出的截回精确宽度
                    return Value.Text(fn == "padleft" ? pad + text : text + pad);
                }
                case "replace":
                    Need(3, 3);
                    // String.Replace here throws on an empty search string; that ArgumentException
                    // is not an ExpressionException and propagates out of TryEvaluate.
                    return Value.Text(S(0).Replace(S(1), S(2)));
                case "contain":
                    Need(2, 2);
                    // The match is ordinal and case-sensitive; the result is 1 or 0 for use in
                    // if() or and/or.
                    return Value.Number(S(0).Contains(S(1)) ? 1 : 0);
                case "indexof":
                    Need(2, 2);
                    // The result is zero-based, -1 when not found, and 0 for an empty search text.
                    return Value.Number(S(0).IndexOf(S(1), StringComparison.Ordinal));
                case "radix":
                {
                    // `radix({编号}, 16, 6)` → 十进制整数转成指定进制（2~36），可选补零到指定宽度。
                    Need(2, 3);
                    // The input must be a whole decimal integer in text form; a fraction like
                    // "12.5" fails to parse.
                    string text = S(0).Trim();
                    int toBase = (int)Math.Round(N(1));
                    if (toBase < 2 || toBase > 36) throw new ExpressionException("radix(…) 的进制必须在 2~36 之间");
                    int width = args.Count > 2 ? (int)Math.Round(N(2)) : 0;
                    // This parse only accepts integers in the long range; anything else comes back
                    // as the trimmed input text.
                    if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value))
                        return Value.Text(text); // 解析不动就原样退回
                    bool negative = value < 0;
                    // A negative number is converted through its magnitude, and the sign is put
                    // back afterwards.
                    var digits = ToRadix(negative ? (ulong)(-(value + 1) + 1) : (ulong)value, toBase);
                    // Padding applies to the digits only, so radix(-10, 2, 6) gives "-001010" and
                    // radix(255, 16, 4) gives "00FF".
                    if (width > digits.Length) digits = digits.PadLeft(width, '0');
                    return Value.Text(negative ? "-" + digits : digits);
                }

                // ---- 数字 ----
                case "round":
                {
                    Need(1, 2);
                    // The decimals argument is clamped to 0 through 15 because Math.Round rejects
                    // other counts.
                    int decimals = args.Count > 1 ? (int)Math.Round(N(1)) : 0;
                    // Midpoints round away from zero, so round(2.5) is 3 and round(-2.5) is -3,
                    // not banker's rounding.
                    return Value.Number(Math.Round(N(0), Math.Clamp(decimals, 0, 15), MidpointRounding.AwayFromZero));
                }
                case "abs": Need(1, 1); return Value.Number(Math.Abs(N(0)));
                case "floor": Need(1, 1); return Value.Number(Math.Floor(N(0)));
                case "ceil": Need(1, 1); return Value.Number(Math.Ceiling(N(0)));
                case "min" or "max":
                {
                    // Every argument must be numeric; the result is built by folding left to right
                    // from the first one.
                    if (args.Count == 0) throw new ExpressionException(fn + "(…) 至少 1 个参数");
                    double result = N(0);
                    for (int i = 1; i < args.Count; i++)
                    {
                        double v = N(i);
                        result = fn == "min" ? Math.Min(result, v) : Math.Max(result, v);
                    }
                    return Value.Number(result);
                }

                // ---- 条件 ----
                case "if":
                {
                    Need(3, 3);
                    // The chosen argument is returned as is, keeping its number or text form; both
                    // branches were already evaluated, so if(0, 1/0, 2) still fails on the
                    // division.
                    return args[0].AsBool() ? args[1] : args[2];
                }
                case "coalesce":
                {
                    // The first argument whose text is non-empty wins; a number always has
                    // non-empty text, so 0 counts as present.
                    foreach (var a in args) if (!string.IsNullOrEmpty(a.ToText())) return a;
                    return Value.Text("");
                }

                // ---- 日期/格式 ----
                case "format":
                    Need(2, 2);
                    return Value.Text(BelreLia.Core.DataSource.DataSourceService.ApplyFormat(S(0), S(1)));
                case "today":
                {
                    Need(0, 1);
                    // The date is rendered as text first; an optional format is applied to that
                    // text, so it carries no time of day.
                    string today = _clock.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    return Value.Text(args.Count == 0 ? today : BelreLia.Core.DataSource.DataSourceService.ApplyFormat(today, S(0)));
                }
                case "now":
                {
                    Need(0, 1);
                    // now() includes seconds and uses the same captured clock, so two calls in one
                    // formula agree.
                    string now = _clock.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    return Value.Text(args.Count == 0 ? now : BelreLia.Core.DataSource.DataSourceService.ApplyFormat(now, S(0)));
                }
                case "dateadd":
                {
                    // 用法：`dateadd({校验日期}, 90, "d")` / `dateadd({到厂日期}, 3, "week", "yyyyMMdd")`
                    // 返回 yyyy-MM-dd 的文本；给了第 4 个参数就按它再格式化。
                    Need(3, 4);
                    // The date text is parsed before the unit is checked, so an empty date reports
                    // that error first.
                    var date = ParseDate(S(0));
                    // The amount is rounded to a whole number; fractional units such as 1.5 days
                    // are not supported.
                    var shifted = ShiftDate(date, (int)Math.Round(N(1)), S(2));
                    // Without a 4th argument only the date is returned: 23:00 plus 2 h yields the
                    // next day's date. A given format is applied to the full shifted date and time.
                    string text = shifted.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    string full = shifted.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    return Value.Text(args.Count == 4 ? BelreLia.Core.DataSource.DataSourceService.ApplyFormat(full, S(3)) : text);
                }
                default:
                    throw new ExpressionException($"未知函数 `{name}`");
            }
        }

        /// <summary>
        /// Formats tried in exact mode first; the list mixes dashed, slashed, compact and 年月日
        /// styles, with or without a time.
        /// </summary>
        private static readonly string[] DateFormats =
        [
            "yyyy-MM-dd", "yyyy/MM/dd", "yyyyMMdd",
            "yyyy-MM-dd HH:mm:ss", "yyyy/MM/dd HH:mm:ss", "yyyy-MM-dd HH:mm",
            "yyyyMMddHHmmss", "yyyy年MM月dd日",
        ];

        private static DateTime ParseDate(string text)
        {
            string trimmed = (text ?? string.Empty).Trim();
            if (trimmed.Length == 0) throw new ExpressionException("日期为空");
            // A strict match on one of the listed formats comes first, so "20240102" is read as
            // yyyyMMdd rather than left to loose parsing.
            if (DateTime.TryParseExact(trimmed, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
                return exact;
            // Loose parsing with invariant culture is the fallback for other common forms;
            // anything it rejects becomes an expression error.
            if (DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.None, out var loose))
                return loose;
            throw new ExpressionException($"`{text}` 不是日期");
        }

        /// <summary>按 amount 与单位偏移——day/week/month/year/hour/minute/second，缩写、
        /// 完整词和中文都认（"d"/"day"/"天"、"w"/"week"/"周"、"m"/"month"/"月"、
        /// "h"/"hour"/"小时"、"min"/"mi"/"minute"/"分"、"s"/"sec"/"秒"）。
        /// 结果超出日期范围时报表达式错误。</summary>
        private static DateTime ShiftDate(DateTime date, int amount, string unit)
        {
            // Units are trimmed and lower-cased, so " Day " and "DAY" both work.
            string u = (unit ?? string.Empty).Trim().ToLowerInvariant();
            try
            {
                // "m" means month; minutes need "min", "mi" or a longer word.
                return u switch
                {
                    "day" or "days" or "d" or "天" or "日" => date.AddDays(amount),
                    "week" or "weeks" or "w" or "星期" or "周" => date.AddDays(amount * 7),
                    "month" or "months" or "m" or "月" => date.AddMonths(amount),
                    "year" or "years" or "y" or "年" => date.AddYears(amount),
                    "hour" or "hours" or "h" or "时" or "小时" => date.AddHours(amount),
                    "min" or "minute" or "minutes" or "mi" or "分" or "分钟" => date.AddMinutes(amount),
                    "sec" or "second" or "seconds" or "s" or "秒" => date.AddSeconds(amount),
                    _ => throw new ExpressionException($"dateadd(…) 不认识的时间单位 `{unit}`（可用 d/w/m/y/h/min/s）"),
                };
            }
            catch (ArgumentOutOfRangeException)
            {
                // AddDays and the like throw ArgumentOutOfRangeException past year 1 or 9999;
                // turning that into an ExpressionException makes TryEvaluate return false.
                throw new ExpressionException("dateadd(…) 的结果超出了日期范围");
            }
        }
    }

    /// 任意底数（2~36）的数位字符串，大写字母表示 10 以上的数位。
    private static string ToRadix(ulong value, int radix)
    {
        // Digit values 10 to 35 map to A to Z, which is why the base is limited to 36.
        const string digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        if (value == 0) return "0";
        var sb = new StringBuilder();
        while (value > 0)
        {
            // Each remainder becomes the next most significant digit at the front: 255 in base 16
            // leaves remainder 15 ("F"), then 15 ("F"), giving "FF".
            sb.Insert(0, digits[(int)(value % (uint)radix)]);
            value /= (uint)radix;
        }
        return sb.ToString();
    }
}
