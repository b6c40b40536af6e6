/*
 * Runs a small subset of JavaScript found in a source text by rewriting expression strings and
 * evaluating them in C#. A caller asks extract_function for a function by name. Its declaration is
 * found by regex, anonymous functions inside its body are lifted into generated names, and
 * build_function returns a delegate. Each call of that delegate splits the body on top-level
 * semicolons and passes every statement to interpret_statement, which strips var and return and
 * hands the rest to interpret_expression. That method peels brackets, control flow, increments,
 * assignments, literals, operators and member calls off the text one stage at a time, splicing
 * each result back in as text and recursing. Variables live in dictionaries reached through the
 * var_stack field, which every delegate from one instance shares, while functions and objects
 * named in the source are extracted on first use and cached.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace YoutubeExplode
{
    public class JSInterpreter
    {
        /// <summary>
        /// Whole script text, which extract_function_code and extract_object search by regex for
        /// named functions and objects.
        /// </summary>
        private string code;
        /// <summary>
        /// Binary operators that interpret_expression splits expressions on, each mapped to its
        /// integer delegate.
        /// </summary>
        private IDictionary<string, Func<string, string, object>> _OPERATORS;
        /// <summary>
        /// Assignment forms, tried before the binary operators; their delegates combine the old
        /// value with the new one, and "=" ignores the old value.
        /// </summary>
        private IDictionary<string, Func<string, string, object>> _ASSIGN_OPERATORS;
        /// <summary>
        /// Cache of objects read from the source by extract_object, keyed by name, so each is
        /// parsed from the text at most once per instance.
        /// </summary>
        private IDictionary<string, object> _objects;
        /// <summary>
        /// Cache of named functions extracted from the source on their first call and reused on
        /// later calls.
        /// </summary>
        private IDictionary<string, Func<string[], IDictionary<string, object>, object>> _functions;
        /// <summary>
        /// Maps each opening bracket to its closing one for _separate; it is static, so each
        /// constructor rebuilds the same map shared by all instances.
        /// </summary>
        private static IDictionary<char, char> _MATCHING_PARENS;
        /// <summary>
        /// Variable namespace created on the first call of any built function and updated on later
        /// calls, so every delegate from this instance works through it.
        /// </summary>
        private LocalNameSpace var_stack = null;
        /// <summary>
        /// Only stores the source and fills the lookup tables; no source text is parsed until a
        /// function is requested.
        /// </summary>
        public JSInterpreter(string jscode)
        {
            this.code = jscode;

            // interpret_expression splits on the first of these that occurs at top level, trying
            // them in enumeration order. With the entries enumerated in the order added, "1+2*3"
            // splits on + before *, giving 1 + 6 = 7.
            _OPERATORS = new Dictionary<string, Func<string, string, object>>();
            _OPERATORS.Add("|", OperatorOr);
            _OPERATORS.Add("^", OperatorXor);
            _OPERATORS.Add("&", OperatorAnd);
            _OPERATORS.Add(">>", OperatorRshift);
            _OPERATORS.Add("<<", OperatorLshift);
            _OPERATORS.Add("-", OperatorSub);
            _OPERATORS.Add("+", OperatorAdd);
            _OPERATORS.Add("%", OperatorMod);
            _OPERATORS.Add("/", OperatorDiv);
            _OPERATORS.Add("*", OperatorMul);

            // Each compound key reuses the binary delegate, so "a-=2" computes the old value minus
            // 2 under the same integer rules as "-".
            _ASSIGN_OPERATORS = new Dictionary<string, Func<string, string, object>>();
            _ASSIGN_OPERATORS.Add("|=", OperatorOr);
            _ASSIGN_OPERATORS.Add("^=", OperatorXor);
            _ASSIGN_OPERATORS.Add("&=", OperatorAnd);
            _ASSIGN_OPERATORS.Add(">>=", OperatorRshift);
            _ASSIGN_OPERATORS.Add("<<=", OperatorLshift);
            _ASSIGN_OPERATORS.Add("-=", OperatorSub);
            _ASSIGN_OPERATORS.Add("+=", OperatorAdd);
            _ASSIGN_OPERATORS.Add("%=", OperatorMod);
            _ASSIGN_OPERATORS.Add("/=", OperatorDiv);
            _ASSIGN_OPERATORS.Add("*=", OperatorMul);
            _ASSIGN_OPERATORS.Add("=", OperatorAssign);

            _MATCHING_PARENS = new Dictionary<char, char>();
            _MATCHING_PARENS.Add('(', ')');
            _MATCHING_PARENS.Add('{', '}');
            _MATCHING_PARENS.Add('[', ']');

            _objects = new Dictionary<string, object>();
            _functions = new Dictionary<string, Func<string[], IDictionary<string, object>, object>>();
        }

        /// <summary>
        /// Every binary operator parses both operands with int.Parse, so text that is not a 32-bit
        /// integer, such as a letter, throws FormatException. The result is returned boxed as an
        /// int.
        /// </summary>
        object OperatorOr(string m, string n)
        {
            int a = int.Parse(m);
            int b = int.Parse(n);
            return a | b;
        }
        object OperatorXor(string m, string n)
        {
            int a = int.Parse(m);
            int b = int.Parse(n);
            return a ^ b;
        }
        object OperatorAnd(string m, string n)
        {
            int a = int.Parse(m);
            int b = int.Parse(n);
            return a & b;
        }
        /// <summary>
        /// C# uses only the low five bits of an int shift count, so a shift by 33 shifts by 1.
        /// </summary>
        object OperatorRshift(string m, string n)
        {
            int a = int.Parse(m);
            int b = int.Parse(n);
            return a >> b;
        }
        object OperatorLshift(string m, string n)
        {
            int a = int.Parse(m);
            int b = int.Parse(n);
            return a << b;
        }
        object OperatorSub(string m, string n)
        {
            int a = int.Parse(m);
            int b = int.Parse(n);
            return a - b;
        }
        object OperatorAdd(string m, string n)
        {
            int a = int.Parse(m);
            int b = int.Parse(n);
            return a + b;
        }
        object OperatorMod(string m, string n)
        {
            int a = int.Parse(m);
            int b = int.Parse(n);
            return a % b;
        }
        /// <summary>
        /// Integer division truncates toward zero, so "7/2" gives 3. A zero divisor throws
        /// DivideByZeroException, and the same holds for %.
        /// </summary>
        object OperatorDiv(string m, string n)
        {
            int a = int.Parse(m);
            int b = int.Parse(n);
            return a / b;
        }
        object OperatorMul(string m, string n)
        {
            int a = int.Parse(m);
            int b = int.Parse(n);
            return a * b;
        }
        /// <summary>
        /// Plain assignment: the old value m is ignored and the new text n becomes the result.
        /// </summary>
        object OperatorAssign(string m, string n)
        {
            return n;
        }

        /// <summary>
        /// Finds the named function's declaration in the source and builds a delegate from it with
        /// a fresh global dictionary. interpret_expression calls this for unknown function names
        /// and caches the result.
        /// </summary>
        public Func<string[], IDictionary<string, object>, object> extract_function(string funcname)
        {
            Tuple<string[], string> tuple = extract_function_code(funcname);
            string[] argnames = tuple.Item1;
            string code = tuple.Item2;
            return extract_function_from_code(argnames, code, null);
        }
        public Tuple<string[], string> extract_function_code(string funcname)
        {
            // The verbose pattern accepts three declaration forms: a "function name(" statement,
            // an assignment after {, ; or , and a var assignment. It captures the argument list
            // and a body that runs greedily to a later closing brace.
            string func_m = @"(?x)
                (?:function\s+%s|[{;,]\s*%s\s*=\s*function|var\s+%s\s*=\s*function)\s*
                \((?<args>[^)]*)\)\s*
                (?<code>\{(?:[^""]|""([^""]|\\"")*"")+\})";
            // The name is inserted into all three %s slots as pattern text, without escaping.
            func_m = func_m.Replace("%s", funcname);
            Match m = Regex.Match(code, func_m);
            // The body runs to the '}' that matches its opening brace. If the function is not
            // found, the empty match makes _separate_at_paren throw.
            var _tuple = _separate_at_paren(m.Groups["code"].Value, '}');
            string abridged_code = _tuple.Item1;
            // Argument names are split on commas without trimming, so "a, b" yields "a" and " b".
            return Tuple.Create(m.Groups["args"].Value.Split(','), abridged_code);

        }
        /// <summary>
        /// Replaces each anonymous "function(args){...}" in code with a generated variable that
        /// holds its built delegate, then builds the outer function from the rewritten text. Nested
        /// functions get the same global_stack, so they share its dictionary when one is passed.
        /// </summary>
        public Func<string[], IDictionary<string, object>, object> extract_function_from_code(string[] argnames, string code, Tuple<int, Dictionary<string, object>> global_stack)
        {

            var global_vars = global_stack?.Item2 ?? new Dictionary<string, object>();
            LocalNameSpace local_vars = new LocalNameSpace(new IDictionary<string, object>[] { global_vars });
            while (true)
            {
                var mobj = Regex.Match(code, @"function\((?<args>[^)]*)\)\s*{");
                // Regex.Match returns an unsuccessful match rather than null, and its args group
                // is then empty. The loop also ends at an anonymous function with an empty
                // argument list, so such functions are left in the text.
                if (mobj == null || string.IsNullOrEmpty(mobj.Groups["args"].Value))
                {
                    break;
                }
                int obj_m_index = mobj.Index;
                // start is just past the opening brace, so start - 1 points at '{', the character
                // _separate_at_paren drops before it splits at the matching '}'.
                int start = obj_m_index + mobj.Length;
                var _tuple = _separate_at_paren(code.Substring(start - 1, code.Length - (start - 1)), '}');
                var obj = _tuple.Item1;
                var remaining = _tuple.Item2;
                var obj_argnames = new List<string>();
                foreach (string argname in mobj.Groups["args"].Value.Split(','))
                {
                    obj_argnames.Add(argname.Trim());
                }
                // Built recursively, so functions nested inside this one are lifted first.
                var _func = extract_function_from_code(obj_argnames.ToArray(), obj, global_stack);
                var _name = _named_object(local_vars, _func);
                // For "x=function(a){return a};y" the text becomes "x=__yt_dlp_jsinterp_objN;y",
                // where N is the counter value. The trimmed remainder follows the name directly.
                code = code.Substring(0, obj_m_index) + _name + remaining;
            }

            // Item1 defaults to 0 when no stack is given. Item2 is global_vars, so the body's
            // writes go into that dictionary.
            return build_function(argnames, code, Tuple.Create(global_stack?.Item1 ?? 0, global_vars));
        }


        // “构造”可执行代码
        public Func<string[], IDictionary<string, object>, object> build_function(string[] argnames, string code, Tuple<int, Dictionary<string, object>> global_stack_tuple)
        {
            // 取 var_stack 上一级堆栈（主级堆栈）局部变量
            // The caller's dictionary is used itself, so writes reach it. Otherwise a new
            // dictionary is created once and shared by every call of the returned function, so
            // values left from an earlier call remain.
            var local_vars = global_stack_tuple?.Item2 ?? new Dictionary<string, object>();
            // Each call binds the arguments, runs the body's statements in order, and returns the
            // value of the last statement run, or of the one that returned.
            Func<string[], IDictionary<string, object>, object> resf = (args, kwargs) =>
            {
                // Extra arguments are dropped. Missing parameters are not set and keep whatever
                // value the shared dictionary already holds.
                int minLength = Math.Min(argnames.Length, args.Length);
                Dictionary<string, object> _localVars = new Dictionary<string, object>();
                for (int i = 0; i < minLength; i++)
                {
                    // A parameter name listed twice throws ArgumentException from Dictionary.Add.
                    _localVars.Add(argnames[i], args[i]);
                }


                if (_localVars.Any())
                {
                    foreach (var arg in _localVars)
                    {
                        if (local_vars.ContainsKey(arg.Key)) local_vars[arg.Key] = arg.Value;
                        else local_vars.Add(arg.Key, arg.Value);
                    }
                }

                // Keyword values are merged after positional ones, so a name given both ways takes
                // the keyword value.
                if (kwargs != null && kwargs.Any())
                {
                    foreach (var kwarg in kwargs)
                    {
                        if (local_vars.ContainsKey(kwarg.Key)) local_vars[kwarg.Key] = kwarg.Value;
                        else local_vars.Add(kwarg.Key, kwarg.Value);
                    }
                }


                // Line breaks are removed rather than replaced, so two lines not separated by ';'
                // are joined into one statement.
                string _code = code.Replace("\n", "");

                // 执行表达式
                string[] statements = _separate(_code, ";").ToArray();

                // The namespace is shared by every delegate from this instance. The first call
                // creates it from its own dictionary, and later calls pass theirs to UpdateStack.
                if (var_stack == null)
                    var_stack = new LocalNameSpace(new IDictionary<string, object>[] { local_vars });
                else
                {
                    var_stack.UpdateStack(local_vars);
                }
                object res = null;
                // A body ending in ';' has an empty last piece whose value is null, so it returns
                // null unless an earlier statement returned. For example, "return a;" stops at
                // "return a".
                foreach (string stmt in statements)
                {
                    var tuple = interpret_statement(stmt, local_vars: var_stack);
                    res = tuple.Item1;
                    bool should_abort = tuple.Item2;
                    if (should_abort)
                    {
                        break;
                    }
                }
                return res;
            };
            return resf;
        }
        /// <summary>
        /// Runs one statement and reports its value and whether it was a return. Text containing a
        /// top-level ';' is split, and every piece but the last runs first, in source order and one
        /// level deeper. A return among them ends the statement early.
        /// </summary>
        private Tuple<object, bool> interpret_statement(string stmt, LocalNameSpace local_vars, int allow_recursion = 100)
        {
            // allow_recursion drops by one with each nested statement call, so nesting deeper than
            // 100 levels throws.
            if (allow_recursion < 0) throw new Exception("Recursion limit reached");
            var sub_statements = new Stack<string>();
            string[] arr_stmt = _separate(stmt, ";").ToArray();
            arr_stmt.ToList().ForEach(it => sub_statements.Push(it));
            // The popped element is the last piece. Reverse enumerates the remaining elements from
            // bottom to top, which is their original order.
            stmt = sub_statements.Pop();
            var should_return = false;

            // 解析子 statements
            foreach (string sub_stmt in sub_statements.Reverse())
            {
                var tuple = interpret_statement(sub_stmt, local_vars: local_vars, allow_recursion: allow_recursion - 1);
                should_return = tuple.Item2;
                if (should_return)
                {
                    return tuple;
                }
            }

            should_return = false;
            stmt = stmt.TrimStart();
            // The var keyword needs whitespace after it, so "variable=1" is not stripped. A var
            // declaration is then evaluated like any other assignment.
            var mvar = Regex.Match(stmt, @"^var\s");
            string expr = "";
            if (mvar != null && !string.IsNullOrEmpty(mvar.Groups[0].Value))
            {
                int expr_len = mvar.Groups[0].Value.Length;
                expr = stmt.Substring(expr_len, stmt.Length - expr_len);
            }
            else
            {
                // return must be followed by whitespace or the end of the text. A bare "return"
                // leaves an empty expression whose value is null.
                var mret = Regex.Match(stmt, @"^return(?:\s+|$)");
                if (mret != null && !string.IsNullOrEmpty(mret.Groups[0].Value))
                {
                    int expr_len = mret.Groups[0].Value.Length;
                    expr = stmt.Substring(expr_len, stmt.Length - expr_len);
                    should_return = true;
                }
                else expr = stmt;

            }
            // 返回的是当前 key 的value值！例如当前是 b = a | 0x23333 ，返回的是 a | 0x23333 的结果值！值得注意的是，赋值给 b 变量的行为被封装到 此方法的所需字典参数上了
            var v = interpret_expression(expr, local_vars, allow_recursion);
            return new Tuple<object, bool>(v, should_return);
        }


        /// <summary>
        /// Evaluates one expression string in stages. Each stage either returns a value or rewrites
        /// expr into simpler text for the stages below, so the order of the stages matters.
        /// </summary>
        private object interpret_expression(string expr, LocalNameSpace var_stack, int allow_recursion)
        {
            // Reads and writes below go to the namespace's first dictionary.
            IDictionary<string, object> local_vars = var_stack.Stacks.First();

            // 首先移除前后间隔符: e.g: "\n            b = a | 0x23333;" "prop1, prop2"
            expr = expr.Trim(); // 注意：js对表达式里面的前后空格均无要求，即 "x+1" 与 " x + 1 " 所代表的结果一致

            // 表达式为空，返回 null
            if (string.IsNullOrEmpty(expr)) return null;

            #region 多表达式支持
            #region 花括号 -- 表达式组 '{' 
            // The block runs to the '}' that matches its opening brace.
            if (expr.StartsWith("{"))
            {
                // A block is run as a statement, and a return inside it ends evaluation with its
                // value. If text follows the block, the block's value text is put in front of that
                // text and evaluation goes on.
                var _tuple = _separate_at_paren(expr, '}');
                object inner = _tuple.Item1;
                var outer = _tuple.Item2;
                var _t1 = interpret_statement(inner.ToString(), var_stack, allow_recursion - 1);
                inner = _t1.Item1;
                var should_abort = _t1.Item2;
                if (string.IsNullOrEmpty(outer) || should_abort)
                    return inner;
                expr = inner.ToString() + outer;
            }
            #endregion

            #region 括号 -- 多条子表达式 '('  
            // A leading parenthesised part is evaluated and its value text is put back: "(1+2)*3"
            // becomes "3*3", which the operator stage turns into 9.
            if (expr.StartsWith("("))
            {
                var _tuple = _separate_at_paren(expr, ')');
                object inner = _tuple.Item1;
                var outer = _tuple.Item2;
                inner = interpret_expression(inner.ToString(), var_stack, allow_recursion);
                if (string.IsNullOrEmpty(outer))
                    return inner;
                expr = inner.ToString() + outer;
            }
            #endregion

            #region 方括号 ']' -- 多个引用值表达式  
            // An array literal becomes a list under a generated name, so "[1,2][0]" becomes that
            // name followed by "[0]", which the indexing stage reads as 1.
            if (expr.StartsWith("["))
            {
                var _tuple = _separate_at_paren(expr, ']');
                var inner = _tuple.Item1;
                var outer = _tuple.Item2;
                var list = new List<object>();
                // Items are split on every comma, not only top-level ones, so an item that
                // contains a comma is split too.
                foreach (var _expr in inner.ToString().Split(','))
                {
                    var item = interpret_expression(_expr, var_stack, allow_recursion);
                    list.Add(item);
                }
                var obj_name = _named_object(var_stack, list);
                expr = obj_name + outer;
            }
            #endregion
            #endregion

            #region try {} catch() {}
            // try runs its block as a statement, and a return there returns at once. Otherwise the
            // text after the block, including any catch clause, is run as a statement. An error
            // inside the block is not caught here and propagates.
            var _re_keyword = Regex.Match(expr, @"^try\b\s*");
            if (_re_keyword.Success)
            {
                var buffer = "";
                var try_len = _re_keyword.Groups[0].Value.Length;
                if (expr[try_len] == '{')
                {
                    var _break = _separate_at_paren(expr.Substring(try_len, expr.Length - try_len), '}');
                    buffer = _break.Item1;
                    expr = _break.Item2;
                }
                else
                {
                    buffer = expr.Substring(try_len - 1, expr.Length - (try_len - 1));
                    expr = "";
                }
                var tuple1 = interpret_statement(buffer, var_stack, allow_recursion - 1);
                var should_abort = tuple1.Item2;
                var try_ret = tuple1.Item1;
                if (should_abort)
                    return try_ret;
                var tuple = interpret_statement(expr, var_stack, allow_recursion - 1);
                return tuple.Item1;

            }
            // The catch clause, up to the '}' that closes its body, is discarded, so a catch body
            // is never executed. Only what follows it runs.
            _re_keyword = Regex.Match(expr, @"catch\s*\(");
            if (_re_keyword.Success)
            {
                var _break = _separate_at_paren(expr, '}');
                expr = _break.Item2;
                var _catchtuple = interpret_statement(expr, var_stack, allow_recursion - 1);
                return _catchtuple.Item1;
            }
            #endregion

            #region for ( ; ; ; ) {} 循环支持
            // A for loop is taken apart into header, body and any text after the loop. The loop is
            // run, and then the trailing text is evaluated.
            _re_keyword = Regex.Match(expr, @"for\s*\(");
            if (_re_keyword.Success)
            {
                int for_len = _re_keyword.Groups[0].Value.Length;
                // The header is sliced from the start of expr rather than from the match position,
                // so the keyword is expected to begin expr.
                var _break = _separate_at_paren(expr.Substring(for_len - 1, expr.Length - (for_len - 1)), ')');
                var for_buffer = _break.Item1;
                var remaining = _break.Item2;
                string _statements = "";
                // The body is either a braced block or a switch statement rebuilt into text.
                // Otherwise it is all the remaining text, with nothing left after the loop.
                if (remaining.StartsWith("{"))
                {
                    var inner_tuple = _separate_at_paren(remaining, '}');
                    _statements = inner_tuple.Item1;
                    expr = inner_tuple.Item2;
                }
                else
                {
                    _re_keyword = Regex.Match(remaining, @"switch\s*\(");
                    if (_re_keyword.Success)
                    {
                        for_len = _re_keyword.Groups[0].Value.Length;
                        var tuple_break = _separate_at_paren(remaining.Substring(for_len - 1, remaining.Length - (for_len - 1)), ')');
                        // switch 括号内，可能还会有东西 eg: switch(xxx) {}
                        var switch_tuple = tuple_break.Item1;
                        remaining = tuple_break.Item2;
                        var innerbreak = _separate_at_paren(remaining, '}');
                        _statements = innerbreak.Item1;
                        expr = innerbreak.Item2;
                        // The switch is put back together as one text so that the body runs as a
                        // single statement on each pass through the loop.
                        _statements = "switch(" + switch_tuple + "){" + _statements + "}";
                    }
                    else
                    {
                        _statements = remaining;
                        expr = "";
                    }

                }

                // The header is split on every ';' into init, condition and update. A header with
                // fewer than three parts throws IndexOutOfRangeException.
                var _forHeader = for_buffer.Split(';');
                string _forInit = _forHeader[0];
                string _forCondition = _forHeader[1];
                string _forUpdate = _forHeader[2];

                var tuple = interpret_statement(_forInit, var_stack, allow_recursion - 1);
                var should_abort = tuple.Item2;
                if (should_abort)
                    throw new Exception($"Premature return in the initialization of a for loop in '{for_buffer}'");

                // The loop runs while the condition's value is not null. An empty condition yields
                // null, so the body does not run.
                while (interpret_expression(_forCondition, var_stack, allow_recursion) != null)
                {
                    try
                    {
                        var _forinnertuple = interpret_statement(_statements, var_stack, allow_recursion - 1);
                        var forReturn = _forinnertuple.Item2;
                        if (forReturn)
                        {
                            return _forinnertuple.Item1;
                        }
                    }
                    catch (Exception e)
                    {
                        // break and continue arrive as exceptions thrown by the break and continue
                        // stage below, and are recognised by their message.
                        if (e.Message.Contains("JS_BREAK"))
                        {
                            break;
                        }

                        // continue goes on to the update, and any other error is raised.
                        if (!e.Message.Contains("JS_CONTINUE"))
                            throw;
                    }

                    // A return in the update throws, just as a return in the init does.
                    var _forUpdateTuple = interpret_statement(_forUpdate, var_stack, allow_recursion - 1);
                    if (_forUpdateTuple.Item2)
                        throw new Exception($"Premature return in the initialization of a for loop in '{for_buffer}'");

                }

                // Text after the loop is run as a statement and its value returned.
                var forReturnMaybe = interpret_statement(expr, var_stack, allow_recursion - 1);
                return forReturnMaybe.Item1;
            }

            #endregion
            _re_keyword = Regex.Match(expr, @"switch\s*\(");
            if (_re_keyword.Success)
            {
                int switch_len = _re_keyword.Groups[0].Value.Length;
                // The discriminant is sliced from the start of expr, as in the for stage.
                var _break = _separate_at_paren(expr.Substring(switch_len - 1, expr.Length - (switch_len - 1)), ')');
                var switch_buffer = _break.Item1;
                var remaining = _break.Item2;
                // The discriminant's value is compared as text, so a value of 2 and a label "2"
                // match because both become "2".
                switch_buffer = interpret_expression(switch_buffer, var_stack, allow_recursion).ToString();
                _break = _separate_at_paren(remaining, '}');
                var switch_statements = _break.Item1;
                expr = _break.Item2;
                // Splitting on "case " with trimming yields pieces such as "1: stmt". default is
                // renamed first so that it splits out as "default: stmt".
                var switch_cases = switch_statements.Replace("default:", "case default:").Split(new string[] { "case " }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // The switch runs in two passes. The false pass compares the discriminant with
                // each case label, and the true pass falls back to default only if nothing
                // matched. Once a label matches, the matched flag stays true, so later case bodies
                // also run until a break. With cases 1, 2 and default and a value of 2, the bodies
                // of 2 and default run.
                var passes = new bool[] { false, true };
                // 找到第一个符合 default 或者 case 成员（类似于 C# 的 case)
                foreach (var isDefaultPass in passes)
                {
                    bool matched = false;
                    foreach (var switch_case in switch_cases)
                    {
                        // Each piece splits only at its first ':', so a case body may contain
                        // further colons. A piece with no colon throws IndexOutOfRangeException.
                        var switch_case_parts = switch_case.Split(new char[] { ':' }, 2);
                        var case_str = switch_case_parts[0].Trim();
                        var stmt_case = switch_case_parts[1].Trim(); // eg:    return     "yes"  ;
                        if (isDefaultPass) matched = (matched || case_str == "default");

                        else if (!matched)
                            matched = (case_str != "default" && switch_buffer == interpret_expression(case_str, var_stack, allow_recursion).ToString());

                        if (!matched)
                            continue;

                        try
                        {
                            var tuple1 = interpret_statement(stmt_case, var_stack, allow_recursion - 1);
                            if (tuple1.Item2)
                                return tuple1.Item1;
                        }
                        catch (Exception e)
                        {
                            // break ends the loop over the cases, and the outer check then skips
                            // the default pass as well. Any other error propagates.
                            if (e.Message.Contains("JS_BREAK")) break;
                            throw;
                        }
                    }

                    if (matched) break;
                }
                //eg: switch(yes) { 多余的switch成员1, 多余的switch成员2 }
                // 此时也能处理 switch 括号剩下的非场景语句
                var switchRet = interpret_statement(expr, var_stack, allow_recursion - 1);
                // Text after the switch body is run as a statement and its value returned.
                return switchRet.Item1;
            }

            #region 逗号分隔的多表达式
            // Comma-separated expressions: every piece but the last is evaluated in order for its
            // effect, and the last goes on through the stages below. So "a=1,b=2" sets a and then
            // handles "b=2".
            var stack = new Stack<string>();
            foreach (var _expr in _separate(expr, ",", 0))
            {
                if (!string.IsNullOrEmpty(_expr))
                    stack.Push(_expr);
            }
            if (stack.Any())
                expr = stack.Pop();
            else
                expr = "";

            foreach (string _expr in stack.Reverse())
            {
                interpret_expression(_expr, var_stack, allow_recursion);
            }
            #endregion

            #region c[a++] 或者 c[++c] 支持
            // Each ++ or -- on a name updates the variable at once and is replaced in expr by a
            // value text. With a="3", "c[a++]" sets a to "4" and becomes "c[3]", while "c[++a]"
            // becomes "c[4]".
            string regexString = @"(?x)
                (?<pre_sign>\+\+|--)(?<var1>[a-zA-Z_$][a-zA-Z_$0-9]*)|
                (?<var2>[a-zA-Z_$][a-zA-Z_$0-9]*)(?<post_sign>\+\+|--)";
            var matches = Regex.Matches(expr, regexString);
            var shift = 0; // each substitution moves the later matches
            foreach (var _mitem in matches)
            {
                var match = _mitem as Match;
                string var_name = "";
                if (!string.IsNullOrEmpty(match.Groups["var1"].Value))
                {
                    var_name = match.Groups["var1"].Value;
                }
                else
                {
                    var_name = match.Groups["var2"].Value;
                }

                string sign = "";
                if (!string.IsNullOrEmpty(match.Groups["pre_sign"].Value))
                    sign = match.Groups["pre_sign"].Value;
                else if (!string.IsNullOrEmpty(match.Groups["post_sign"].Value))
                    sign = match.Groups["post_sign"].Value;

                // The variable must already exist and hold integer text, or the lookup or
                // int.Parse throws. The new value is stored as text.
                var substitute = local_vars[var_name];
                local_vars[var_name] = (int.Parse(local_vars[var_name].ToString()) + (sign[0] == '+' ? 1 : -1)).ToString();
                if (!string.IsNullOrEmpty(match.Groups["pre_sign"].Value))
                    substitute = local_vars[var_name];
                // A replacement can change the text's length, so shift moves each later match
                // index. Replacing "a++" (3 characters) with "10" gives a shift of -1.
                expr = expr.Substring(0, match.Index + shift) + substitute.ToString() + expr.Substring(match.Index + shift + match.Length);
                shift += substitute.ToString().Length - match.Length;
            }


            #endregion

            #region 复合操作符判断
            // The first assignment form whose pattern matches is used, and its right side is
            // evaluated before the target is touched.
            foreach (var _op in _ASSIGN_OPERATORS)
            {
                var opKey = _op.Key;
                var opValue = _op.Value;
                var escapedKey = opKey;
                // Only the key's first character is checked and escaped. That is enough, because
                // each key has at most one character that is special in a pattern.
                if (_special_chars_map.Contains(opKey[0]))
                    escapedKey = opKey.Insert(0, @"\");
                // The pattern is not anchored at the start. The target is a name with an optional
                // [index], followed by the operator, and the rest of the text is taken as the
                // value.
                var regexBody = @"(?x)
                (?<out>[a-zA-Z_$][a-zA-Z_$0-9]*)(?:\[(?<index>[^\]]+?)\])?
                \s*%s
                (?<expr>.*)$".Replace("%s", escapedKey);
                var match = Regex.Match(expr, regexBody);

                if (!match.Success)
                    continue;

                // value parsing
                var _mexpr = interpret_expression(match.Groups["expr"].Value, var_stack, allow_recursion);
                if (!string.IsNullOrEmpty(match.Groups["index"].Value))
                {
                    // Indexed assignment edits one character of text. The variable must hold a
                    // string, and the index must evaluate to an Int32 object, such as a digit
                    // literal or an operator result.
                    var chars = (local_vars[match.Groups["out"].Value] as string).ToCharArray();
                    var _index = interpret_expression(match.Groups["index"].Value, var_stack, allow_recursion);
                    if (!(_index is Int32))
                        throw new Exception(string.Format("List indices must be integers: {0}", _index));
                    var left_expr = chars[Int32.Parse(_index.ToString())];
                    // js 替换字符 australia =>  au(s)tralia  , s's position replaced,
                    var _eval = opValue(left_expr.ToString(), _mexpr.ToString());
                    // Only the first character of the result is stored, so with a="abc" and c="z",
                    // "a[0]=c" makes a equal to "zbc".
                    chars[Int32.Parse(_index.ToString())] = _eval.ToString()[0];
                    var_stack.Stacks[0][match.Groups["out"].Value] = new string(chars);
                    return _eval;
                }
                else
                {
                    // a = xxx ，赋值的直接情况
                    // a += xxx
                    var left_expr = local_vars.ContainsKey(match.Groups["out"].Value) ? local_vars[match.Groups["out"].Value].ToString() : null;
                    object _eval = null;
                    // A char array or a char is taken as text, and so is a number. A plain "=" keeps
                    // a list, a function or any other object as it is.
                    if (_mexpr is char[])
                        _eval = opValue(left_expr, new string(_mexpr as char[]));
                    else if (_mexpr is char)
                        _eval = opValue(left_expr, new string(new char[] { (char)_mexpr }));
                    else if (_op.Key == "=" && !(_mexpr is IConvertible))
                        _eval = _mexpr;
                    else _eval = opValue(left_expr, _mexpr.ToString());

                    // Text and numbers are stored as text, so later arithmetic re-parses them.
                    var _value = _eval is IConvertible ? _eval.ToString() : _eval;
                    if (left_expr != null)
                        local_vars[match.Groups["out"].Value] = _value;
                    else
                        local_vars.Add(match.Groups["out"].Value, _value);
                    // With b="4", "a=b+1" stores and returns the text "5", because "=" passes the
                    // value's text through. With a="3", "a+=2" stores "5" but returns the int 5.
                    return _eval;
                }
            }
            #endregion

            #region int 进行最终的计算
            // int.TryParse accepts a leading sign, so "-5" gives -5. Hexadecimal such as "0x1F"
            // does not parse here.
            int digit;
            bool isInt = int.TryParse(expr, out digit);
            if (isInt) return digit; // int, 最终 return
            #endregion

            #region break , continue
            // break and continue are signalled by exceptions that the for and switch stages catch
            // by message. Outside those stages they propagate to the caller.
            if (expr == "break") throw new Exception("JS_BREAK");
            if (expr == "continue") throw new Exception("JS_CONTINUE");

            #endregion

            #region return 值
            // A bare name returns its stored value, and a missing name throws
            // KeyNotFoundException. The lookahead rejects any name that starts with if, return,
            // true, false or null, such as "nullCount".
            var return_m = Regex.Match(expr, @"^(?!if|return|true|false|null)(?<name>[a-zA-Z_$][a-zA-Z_$0-9]*)$");
            if (return_m.Success) return local_vars[return_m.Groups["name"].Value];
            #region JSON 对象字面量 , 或者下标取值
            try
            {
                // Text that parses as a JSON object becomes a dictionary. For most expressions the
                // parse throws, and the catch below carries on.
                Dictionary<string, object> array = JsonConvert.DeserializeObject<Dictionary<string, object>>(expr);
                // The JSON text "null" deserializes to null, so it evaluates to an empty
                // dictionary.
                return array ?? new Dictionary<string, object>{};
            }
            catch (Exception)
            {
                // A list gives its item. Otherwise the value's text is indexed and a char is
                // returned: with a="hello", a[1] gives 'e'.
                var maybe_dict_get = Regex.Match(expr, @"(?<in>[a-zA-Z_$][a-zA-Z_$0-9]*)\[(?<idx>.+)\]$");
                if (maybe_dict_get.Success)
                {
                    // The index is evaluated recursively, and a missing variable throws
                    // KeyNotFoundException.
                    var in_val = local_vars[maybe_dict_get.Groups["in"].Value];
                    var idx = interpret_expression(maybe_dict_get.Groups["idx"].Value, var_stack, allow_recursion);
                    if (in_val is List<object> in_list) return in_list[Int32.Parse(idx.ToString())];
                    return in_val.ToString()[Int32.Parse(idx.ToString())];
                }
            }
            #endregion
            #endregion
            #region 复合操作的计算过程

            // Splits expr at each top-level occurrence of the operator. The last piece becomes the
            // right side and the rest are rejoined as the left side, so "10-3-2" computes (10-3)-2
            // = 5.
            foreach (var _op in _OPERATORS)
            {
                var opkey = _op.Key;
                var func = _op.Value;
                var stack2 = new Stack<string>();
                foreach (var _expr in _separate(expr, opkey, 0))
                {
                    if (!string.IsNullOrEmpty(_expr))
                        stack2.Push(_expr);
                }
                // Empty pieces are dropped, so an operator with nothing on one side is not split
                // on.
                if (stack2.Count < 2) continue;
                var right = stack2.Pop();
                var left = string.Join(opkey, stack2.Reverse());
                // Both sides are run as statements one level deeper, and a return on either side
                // throws.
                var sideTuple = interpret_statement(left, var_stack, allow_recursion - 1);
                left = sideTuple.Item1.ToString();
                var shouldTerminate = sideTuple.Item2;
                if (shouldTerminate) throw new Exception($"Premature left-side return of {opkey} in '{expr}'");
                sideTuple = interpret_statement(right, var_stack, allow_recursion - 1);
                right = sideTuple.Item1.ToString();
                shouldTerminate = sideTuple.Item2;
                if (shouldTerminate) throw new Exception($"Premature right-side return of {opkey} in '{expr}'");

                // A left side whose value is not integer text, such as a char, counts as 0. The
                // right side is parsed by the operator and must be integer text.
                bool try_intresult = int.TryParse(left, out var left_int);
                return func(try_intresult ? left_int.ToString() : "0", right);

            }
            #endregion
            #region 对象调用[c[i]] 方法

            // 形式参数中， this{a: 5}.a，即字典/数字的索引用法及点用法 ， var.var

            var regex = @"(?<var>[a-zA-Z_$][a-zA-Z_$0-9]*)(?:\.(?<member>[^(]+)|\[(?<member2>[^]]+)\])\s*";
            // Member access or indexing matches the first name followed by .member or [member]
            // anywhere in expr. A dotted member runs up to the next '(', so a call's arguments
            // stay separate.
            Match match2 = Regex.Match(expr, regex);
            string variable = null;
            string member = null;
            string arg_str = null;
            if (match2.Success)
            {
                variable = match2.Groups["var"].Value;
                // Quotes are removed from a dotted member. A bracketed member is used as written,
                // so an index such as 2 stays the text "2".
                member = remove_quotes(match2.Groups["member"].Value);
                if (string.IsNullOrEmpty(member))
                    member = match2.Groups["member2"].Value; // 有可能是数字等，这就是 JS 的弱类型语言特性

                // 不考虑 c["a"][23][45](23,54) 这种需要 reduce 的形式

                arg_str = expr.Substring(match2.Index + match2.Length, expr.Length - (match2.Index + match2.Length)); // extract matched obj_method ()


                // 含有 arg_str 的说明是 obj.function() 形式，否则是 c[i] 
                var remaining = "";
                // A following '(' makes this a call whose arguments run to the matching ')'.
                // Otherwise it is a plain read, and arg_str becomes null.
                if (arg_str.StartsWith("("))
                {
                    var _tuple = _separate_at_paren(arg_str, ')');
                    arg_str = _tuple.Item1;
                    remaining = _tuple.Item2;
                }
                else
                {
                    remaining = arg_str;
                    arg_str = null;
                }
                // Text left after the member or call is applied to the result: the value is stored
                // under a generated name, and that name plus the remaining text is evaluated
                // again, which lets calls chain.
                if (!string.IsNullOrEmpty(remaining))
                {
                    var obj_name = _named_object(var_stack, callback());
                    return interpret_expression(obj_name + remaining, var_stack, allow_recursion); // 嵌套递归去解析对象的值 , '' + remaining == remaining 
                }
                else return callback();
            }
            #endregion

            #region function token type
            // A plain call. Its arguments can only be integer literals or variable names without
            // spaces, because the pattern allows nothing else.
            var regex_obj_and_method = @"^(?<func>[a-zA-Z_$][a-zA-Z_$0-9]*)\((?<args>[a-zA-Z0-9_$,]*)\)$";

            match2 = Regex.Match(expr, regex_obj_and_method);
            if (match2.Success)
            {
                var func_name = match2.Groups["func"].Value;
                var arguments = new List<Tuple<object>>();
                foreach (var arg in match2.Groups["args"].Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    bool isNumber = int.TryParse(arg, out var number);
                    if (isNumber)
                    {
                        arguments.Add(new Tuple<object>(number));
                    }
                    else
                    {
                        arguments.Add(new Tuple<object>(local_vars[arg]));
                    }
                }
                var argvals = arguments.Select(it => it.Item1.ToString()).ToArray();
                // A variable that holds a delegate is called with the argument texts. Its value is
                // cast to the built-function delegate type.
                if (local_vars.ContainsKey(func_name))
                {
                    var func = local_vars[func_name] as Func<string[], IDictionary<string, object>, object>;
                    return func(argvals, null);
                }

                // Other names are extracted from the source on first use and cached for later
                // calls.
                if (!_functions.ContainsKey(func_name))
                {
                    _functions.Add(func_name, extract_function(func_name));
                }
                var _func = _functions[func_name];
                return _func(argvals, null);
            }
            #endregion
            #region 例如 19 的 else 后面无语句处理 , e.g: if (Array.isArray(a)) {....}else;
            if (string.IsNullOrEmpty(expr))
                return null;
            #endregion
            // Text that no stage accepts ends in this exception, which names the expression.
            throw new Exception("Unsupported JS expression " + expr);

            // Resolves the matched name to an object and applies the member or call. It reads
            // variable, member and arg_str, which are set above before it is called.
            object callback()
            {
                //  obj_method = this || c || javascript builtin String
                List<string> args;
                object obj;
                // The name String stands for empty text.
                if (variable == "String") obj = "";
                else if (local_vars.ContainsKey(variable)) obj = local_vars[variable];
                else
                {
                    // A name not found among the variables is read from the source as an object
                    // literal of functions, once per instance.
                    if (!_objects.ContainsKey(variable)) _objects.Add(variable, extract_object(variable));
                    obj = _objects[variable];
                }

                // interpret_argument
                if (arg_str == null)
                { // object.length, dict["js_string"][123]
                    // Without a call, length gives a list's count or the text's length. Any other
                    // member is used as a numeric index into a list or the text, and a non-numeric
                    // member throws FormatException.
                    if (member == "length")
                        return obj is List<object> len_list ? len_list.Count : obj.ToString().Length; // obj 无方法，check if is indexing，点引用后的arg_str都是空字符
                    else
                        return obj is List<object> idx_list ? idx_list[Int32.Parse(member)] : obj.ToString()[Int32.Parse(member)];
                }
                //  0 arg is acceptable 
                var argvals = new List<object>();
                // Arguments are split on every comma and each is evaluated. A null value is
                // dropped, which moves later arguments forward.
                foreach (var _arg in arg_str.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var _val = interpret_expression(_arg, var_stack, allow_recursion);
                    if (_val is object)
                        argvals.Add(_val);
                }
                // 不同类别即不同数据类型准备方法
                #region string method add-ons 
                if (member == "split")
                {
                    // reverse 之前需split 变成 list 才行，因为c#的string 是以readonly的char类数组构成，与dict a[] 的a类似数据结构
                    return obj.ToString().ToCharArray();
                }

                // The separator argument is ignored. Text is returned unchanged, and a list's item
                // texts are joined with nothing between them.
                if (member == "join")
                {
                    var joinStr = "";
                    if (obj is string)
                    {
                        return joinString(joinStr, obj.ToString().ToCharArray().ToList());  
                    }
                    else if (obj is List<object>)
                    {
                        return joinString(joinStr, obj as List<object>);
                    }
                    else return "";
                }

                // Works on text only. The reversed text replaces the variable's value and is also
                // returned.
                if (member == "reverse")
                {
                    var string_obj = (obj as string);
                    var _reverse = string_obj.Reverse();
                    var _reverseString = new string(_reverse.ToArray());
                    local_vars[variable] = _reverseString;
                    return _reverseString;
                }
                // Returns a new list from the start index to the end. The target must be a
                // List<object>.
                if (member == "slice")
                {
                    int slice_idx = Int32.Parse(argvals[0].ToString());
                    var slice_list = (List<object>)obj;
                    return slice_list.GetRange(slice_idx, slice_list.Count - slice_idx);
                }
                // Works on the variable's text. It removes deleteCount characters from start,
                // inserts the texts of the remaining arguments there, and returns the removed
                // characters as a list. With a="abcdef", "a.splice(1,2)" sets a to "adef" and
                // returns 'b' and 'c'.
                if (member == "splice")
                {
                    string splice_string = obj.ToString(); // 可能是字母的list
                    var splice_length = splice_string.Length; // 先算出长度,list < string
                    var slice_args = new List<object>();
                    slice_args.AddRange(argvals);
                    slice_args.Add(splice_length);
                    // js C# 语法 相同点： a = b[idx:idx+len]  js プログラミング	arr.splice( start[, deleteCount[, item1[, item2[, ...]]]] )
                    var tuple = slice_args.GetRange(0, 2);
                    int start = Int32.Parse(tuple[0].ToString());
                    int lengthToDeal = Int32.Parse(tuple[1].ToString());
                    // A negative start counts back from the end once, so -2 on six characters
                    // becomes 4.
                    if (start < 0) start += splice_length;
                    var argvalSpliceRange = argvals.GetRange(2, argvals.Count - 2);
                    var removedChars = new List<char>();

                    // The removed span stops at the end of the text, so start 4 with a count of 5
                    // on six characters removes two.
                    var _len = Math.Min((start + lengthToDeal), splice_length);
                    for (int i = start; i < _len; i++)
                    {
                        removedChars.Add(splice_string[i]);
                    }
                    local_vars[variable] = (local_vars[variable] as string).Remove(start, _len - start);
                    foreach (var item in argvalSpliceRange)
                    {
                        var item_index = argvalSpliceRange.IndexOf(item);
                        // Each inserted item goes at start plus its position in the list, so the
                        // items keep their argument order.
                        local_vars[variable] = (local_vars[variable] as string).Insert(start + item_index, item.ToString());
                    }

                    return removedChars;
                }
                #endregion
                #region array method add-ons
                // The arguments are reversed and each is inserted at the front, so they end up
                // first in argument order: unshifting 7 and 8 onto [1] gives [7, 8, 1]. The list
                // is changed in place and returned.
                if (member == "unshift")
                {
                    List<object> arrListRange = new List<object>();
                    arrListRange.AddRange(argvals);
                    arrListRange.Reverse();
                    List<object> obj_list = obj as List<object>;
                    foreach (var item in arrListRange)
                    {
                        obj_list.Insert(0, item);
                    }
                    return obj;
                }
                // Removes and returns the last item. An empty list makes Last throw
                // InvalidOperationException.
                if (member == "pop")
                {
                    if (obj == null)
                        return null;
                    var obj_list = obj as List<object>;
                    var last = obj_list.Last();
                    obj_list.RemoveAt(obj_list.Count - 1);
                    return last;
                }
                // A "" is appended so that thisArg exists when only a callback is passed. Only
                // items that are Tuple<object, object> are passed to the callback, with their two
                // parts swapped; other items are skipped.
                if (member == "forEach")
                {
                    argvals.Add(""); // 多增加一个元素以回调
                    var tuple = argvals.GetRange(0, 2);
                    var callbackArg = tuple[0];
                    var thisArg = tuple[1];
                    var forEachList = obj as List<object>;
                    var forEachRetlist = new List<object>();
                    var callbackFunc = (callbackArg as Func<Tuple<object, object, object>, object, object>);
                    foreach (var itemEvery in forEachList)
                    {
                        if (itemEvery is Tuple<object, object>)
                        {
                            // 内容，索引，整个数组 三变量。。
                            object arg1 = (itemEvery as Tuple<object, object>).Item1;
                            object arg2 = (itemEvery as Tuple<object, object>).Item2;
                            object arg3 = callbackFunc.Invoke(new Tuple<object, object, object>(arg2, arg1, obj), thisArg);
                            forEachRetlist.Add(arg3);
                        }
                    }
                    return forEachRetlist;
                }
                // fromIndex defaults to 0 through the appended "0". Text is searched ordinally. A
                // list is scanned for the first item whose text contains the search text, so
                // ["ab","cd"] with "c" gives 1. Not found, or any error, gives -1.
                if (member == "indexOf")
                {
                    //   return a.indexOf(a, 0);   return a.indexOf("H", 0);
                    argvals.Add("0"); // 多增加一个元素以回调
                    var tuple = argvals.GetRange(0, 2);
                    var searchValue = tuple[0];
                    var fromIndex = tuple[1];


                    try
                    {
                        if (obj is string)
                            return obj.ToString().IndexOf(searchValue.ToString(), Int32.Parse(fromIndex.ToString()), StringComparison.Ordinal);
                        var list = obj as List<object>;
                        for (var idx = Int32.Parse(fromIndex.ToString()); idx < list.Count; idx++)
                        {
                            var _str = list[idx].ToString();
                            if (_str.Contains(searchValue.ToString()))
                                return idx;
                        }
                        throw new Exception("Not found.");
                    }
                    catch (Exception)
                    {
                        return -1;
                    }
                }

                #endregion
                Func<object, object> ifunc = null;
                if (obj is List<object>)
                {
                    var obj_list = obj as List<object>;
                    bool isIndex = int.TryParse(member, out int index);
                    if (isIndex)
                        ifunc = obj_list[index] as Func<object, object>;
                    else
                    {
                        var obj_dict = obj as Dictionary<string, object>;
                        ifunc = obj_dict[member] as Func<object, object>;
                    }
                }

                // Otherwise the target is taken as an object read by extract_object, and the
                // member's function is called with the arguments' texts.
                var _dict = obj as Dictionary<string, object>;
                // 类名对应的object的字典列表，找到匹配的元素
                var func = _dict[member] as Func<string[], IDictionary<string, object>, object>;
                args = new List<string>();
                argvals.ForEach(it => args.Add(it.ToString()));
                return func(args.ToArray(), null);
            }
        }

        /// <summary>
        /// Finds "name = { key: function(args){body}, ... };" in the source, not preceded by
        /// "this.", and builds each member as a function keyed by its unquoted name.
        /// </summary>
        private object extract_object(string objname)
        {
            string m = @"(?x)
                (?<!this\.)%s\s*=\s*{\s*
                    (?<fields>((?:[a-zA-Z$0-9]+|""[a-zA-Z$0-9]+""|'[a-zA-Z$0-9]+')\s*:\s*function\s*\(.*?\)\s*{.*?}(?:,\s*)?)*)
                }\s*;
            ";
            m = m.Replace("%s", objname);
            Match m1 = Regex.Match(code, m);
            // If no such object is found, the group is empty and an empty dictionary is returned.
            string fields = m1.Groups["fields"].Value;
            // A member matches only if its parameters are lowercase letters and commas and its
            // body contains no '}'. Members without parameters or with nested braces are therefore
            // left out.
            MatchCollection field_matches = Regex.Matches(fields, @"(?x)
                (?<key>(?:[a-zA-Z$0-9]+|""[a-zA-Z$0-9]+""|'[a-zA-Z$0-9]+'))\s*:\s*function\s*\((?<args>[a-z,]+)\){(?<code>[^}]+)}
            "); // "" 双引号 
            var obj = new Dictionary<string, object>();
            foreach (var _m in field_matches)
            {
                var match = _m as Match;
                string[] argnames = match.Groups["args"].Value.Split(',');
                string key = remove_quotes(match.Groups["key"].Value);
                // Built with no stack, so each member gets its own dictionary, which persists
                // across that member's calls.
                var f = build_function(argnames, match.Groups["code"].Value, null);

                obj.Add(key, f);
            }
            return obj;
        }
        /// <summary>
        /// Strips one pair of matching double or single quotes: "\"ab\"" gives ab, while mismatched
        /// quotes or a single character stay as they are.
        /// </summary>
        private string remove_quotes(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length < 2) return s;
            var _arr = new char[]{'"' , '\'' };
            foreach (var item in _arr)
                if (s[0] == item && s[s.Length - 1] == item) return s.Substring(1, s.Length - 2);
            return s;
        }

        /// <summary>
        /// Splits at the delim that closes the opening bracket, and always drops the first
        /// character of expr, so callers pass text that starts with that bracket. For
        /// example, "(a)(b)" with ')' gives ("a", "(b)"). The outer part is trimmed, and a missing
        /// delim throws.
        /// </summary>
        private Tuple<string, string> _separate_at_paren(string expr, char delim)
        {
            // A max_split of 1 stops at the first top-level delim, so any later delims stay in the
            // outer part.
            var splits = _separate(expr, delim.ToString(), 1).ToArray();
            if (splits.Length < 2)
                throw new Exception(string.Format("No terminating paren {0} in {1}", delim, expr));
            string inner = splits[0].Substring(1, splits[0].Length - 1);
            string outer = splits[1].Trim();
            return new Tuple<string, string>(inner, outer);
        }
        /// <summary>
        /// Yields the pieces of expr between top-level occurrences of delim, meaning those where
        /// every bracket counter is zero. For example, "a,(b,c),d" gives "a", "(b,c)" and "d". A
        /// delim of several characters is matched one character at a time through pos. A max_split
        /// of 0 means no limit. Empty input yields one empty string.
        /// </summary>
        IEnumerable<string> _separate(string expr, string delim = ",", int max_split = 0)
        {
            // One counter per closing bracket, raised by its opening bracket and lowered by
            // itself. Quotes are not tracked, so brackets inside string literals are counted too.
            var counters = new Dictionary<char, int>();
            foreach (KeyValuePair<char, char> dicItem in _MATCHING_PARENS)
            {
                counters.Add(dicItem.Value, 0);
            }
            int start = 0;
            int splits = 0;
            var pos = 0;
            int delim_len = delim.Length - 1;
            var exprChars = expr.ToCharArray();
            for (int idx = 0; idx < exprChars.Length; ++idx)
            {
                char _char = exprChars[idx];
                // Counting happens before the delim check, so a closing-bracket delim is found
                // when it brings its own counter back to zero: "(a)b" with ')' yields "(a" and
                // "b".
                if (_MATCHING_PARENS.ContainsKey(_char))
                {
                    counters[_MATCHING_PARENS[_char]] += 1;
                }
                else if (counters.ContainsKey(_char))
                {
                    counters[_char] -= 1;
                }
                // A character that does not continue the delim, or any open bracket, restarts
                // matching from the delim's first character.
                if (_char != delim[pos] || counters.Any(it => it.Value != 0))
                {
                    pos = 0;
                    continue;
                }
                if (pos == delim_len)
                {
                    // The piece ends before the delim's first character. With "a>>b" and ">>", idx
                    // is 2 and the piece is "a".
                    yield return expr.Substring(start, idx - delim_len - start);
                    start = idx + 1;
                    pos = 0;
                    splits += 1;
                    if (max_split > 0 && splits >= max_split)
                        break;
                    continue;
                }
                pos += 1;
            }
            // The remaining text is always yielded, including everything after a max_split stop.
            yield return expr.Substring(start, expr.Length - start);
        }
        /// <summary>
        /// Joins the item texts with joinStr between them. An empty list gives empty text, and a
        /// single item gives its own text.
        /// </summary>
        string joinString(string joinStr, List<object> toObjects)
        {
            string ret = "";
            if (toObjects.Count == 0) return "";
            if (toObjects.Count == 1) return toObjects.First().ToString();
            foreach (var item in toObjects)
            {
                if (item == toObjects.First())
                {
                    ret = item.ToString();
                    continue;
                }
                ret += joinStr + item.ToString();

            }
            return ret;
        }
        /// <summary>
        /// Only an empty separator is supported, in which case the characters are concatenated. Any
        /// other separator throws.
        /// </summary>
        string joinString(string joinStr, List<char> toChars) // string parse to charArray then List<char> , then joinstring
        {
            if (string.IsNullOrEmpty(joinStr)) // "",只用 Concat 连接
            {
                string _str = "";
                toChars.ForEach(it => _str += it.ToString());
                return _str;
            }
            else
            {
                throw new Exception($"joinString with unrecongnized char");
            }
        }
        // 将变量注册到变量栈，并返回注册的变量名，以解决js多處引用變數時，c#會自動賦值而非引用的問題
        static int __named_object_counter = 0;
        /// <summary>
        /// Stores obj under a new unique name in the namespace's first dictionary and returns the
        /// name. Callers splice the name into expression text so that later stages read the same
        /// object back by name.
        /// </summary>
        private string _named_object(LocalNameSpace var_stack, object obj)
        {
            var obj_stack = var_stack.Stacks.First();
            // The counter is static, so names stay distinct across all instances.
            __named_object_counter += 1;
            var name = $"__yt_dlp_jsinterp_obj{ __named_object_counter }";
            obj_stack[name] = obj;
            return name;
        }



        /// <summary>
        /// Characters that need a backslash when they begin an assignment operator that is placed
        /// in a regex pattern.
        /// </summary>
        static char[] _special_chars_map = new char[] { '(', ')', '[', ']', '{', '}', '?', '*', '+', '-', '|', '^', '$', '\\', '.', '&', '~', '#', ' ', '\t', '\n', '\r', '\v', '\f' };
    }
}
