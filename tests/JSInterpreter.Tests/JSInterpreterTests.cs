/*
 * Checks the JavaScript interpreter by running small scripts and comparing their return values.
 * Run builds a function from comma-separated parameter names and a body with no outer scope, while
 * Call extracts a named function from a whole script. Both pass string arguments and a null second
 * argument. Expected values differ in type: a bare variable returned comes back as a string such
 * as "3", while computed results compare as ints. The last test pins which failures surface as
 * which exceptions.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace YoutubeExplode.Tests;

public class JSInterpreterTests
{
    /// <summary>
    /// Splits argnames on commas, so "a,b" names two parameters that take the args in order.
    /// </summary>
    private static object Run(string argnames, string code, params string[] args) =>
        new JSInterpreter("").build_function(argnames.Split(','), code, null)(args, null);

    private static object Call(string script, string funcname, params string[] args) =>
        new JSInterpreter(script).extract_function(funcname)(args, null);

    [Fact]
    public void Extract_function_runs_a_named_function_with_its_helper_object()
    {
        // Tracing "abcdefgh": split and reverse give hgfedcba, and splice(0,2) drops hg to leave
        // fedcba. ef then swaps index 0 with index 3 % 6 = 3, exchanging f and c to give cedfba.
        var script = "var Xy={ab:function(a){a.reverse()},cd:function(a,b){a.splice(0,b)},ef:function(a,b){var c=a[0];a[0]=a[b%a.length];a[b%a.length]=c}};" +
                     "function decode(a){a=a.split(\"\");Xy.ab(a);Xy.cd(a,2);Xy.ef(a,3);return a.join(\"\")};";
        Assert.Equal("cedfba", Call(script, "decode", "abcdefgh"));
    }

    [Fact]
    public void Extract_function_code_gives_parameter_names_and_body()
    {
        // The body comes back without its braces, and the preceding var statement is not part of
        // it.
        var (argnames, code) = new JSInterpreter("var x=1;function f(a,b){return a-b-1};").extract_function_code("f");
        Assert.Equal(new[] { "a", "b" }, argnames);
        Assert.Equal("return a-b-1", code);
    }

    [Fact]
    public void Build_function_writes_into_the_callers_dictionary()
    {
        var vars = new Dictionary<string, object>();
        // The tuple's dictionary receives the assignment to b, which is a[1] of "xyz", so the
        // caller finds "y" there afterwards.
        new JSInterpreter("").build_function(new[] { "a" }, "b=a[1]", Tuple.Create(0, vars))(new[] { "xyz" }, null);
        Assert.Equal("y", vars["b"]);
    }

    [Fact]
    public void Extract_function_from_code_lifts_anonymous_functions()
    {
        var vars = new Dictionary<string, object>();
        var outer = new JSInterpreter("").extract_function_from_code(new[] { "a" }, "return function(b,c){return b*c}", Tuple.Create(0, vars));
        // The outer function returns the inner one as a callable delegate; given 3 and 4, it
        // returns 12.
        var lifted = (Func<string[], IDictionary<string, object>, object>)outer(new[] { "1" }, null);
        Assert.Equal(12, lifted(new[] { "3", "4" }, null));

        // Here the anonymous function is called at once with a, so 7 doubles to 14.
        var called = new JSInterpreter("").extract_function_from_code(new[] { "a" }, "return function(b){return b*2}(a)", null);
        Assert.Equal(14, called(new[] { "7" }, null));
    }

    [Fact]
    public void Keywords_count_only_at_the_start_of_a_statement()
    {
        // The second case runs var b=a[0] and then falls through into default, returning 5; in the
        // third, "entry" contains try but is only a variable name.
        Assert.Equal(10, Run("a", "switch(a){case 1:return 10}", "1"));
        Assert.Equal(5, Run("a", "switch(a){case 1:var b=a[0]\ndefault:return 5}", "1"));
        Assert.Equal("5", Run("a", "var entry=a;return entry", "5"));
    }

    [Fact]
    public void Blocks_loops_and_comma_pieces_run_whole_and_in_order()
    {
        // With a at 1, the steps give 2, 4 and then 1, so the braces must run as one block and in
        // order.
        Assert.Equal("1", Call("function f(a){{a+=1;a*=2;a-=3};return a}", "f", "1"));
        Assert.Equal("4", Run("a", "try{a+=1;a+=2}catch(e){};return a", "1"));
        // b[2] lies past the trailing comma and ends the loop, so a becomes 1 + 1 + 2 = 4; the
        // next line runs the same loop with a switch as its body.
        Assert.Equal("4", Run("a", "var b=[1,2,];for(i=0;b[i];i++){a+=b[i]};return a", "1"));
        Assert.Equal("4", Run("a", "var b=[1,2,];for(i=0;b[i];i++)switch(i){default:a+=b[i]};return a", "1"));
        // The comma-separated pieces give the same 2, 4, 1 as the block above.
        Assert.Equal("1", Run("a", "a+=1,a*=2,a-=3;return a", "1"));
    }

    [Fact]
    public void Assignments_keep_numbers_lists_and_functions()
    {
        Assert.Equal("3", Run("a", "var b=3;return b", "1"));
        // The first pop removes 3, so the second returns 2.
        Assert.Equal(2, Run("a", "var c=[1,2,3];c.pop();return c.pop()", "1"));
        Assert.Equal(14, Call("function f(a){var g=function(b){return b*2};return g(a)}", "f", "7"));
    }

    [Fact]
    public void Lists_are_indexed_and_measured_and_strings_searched()
    {
        Assert.Equal(6, Run("a", "return [5,6,7][1]", "1"));
        // [5,6,7].length is 3, so the expected 5 leaves 2 for [15,6][0].length.
        Assert.Equal(5, Run("a", "return [15,6][0].length+[5,6,7].length", "1"));
        Assert.Equal(2, Run("a,b", "return a.indexOf(b)", "hello", "l"));
    }

    [Fact]
    public void Switch_picks_the_matching_case_or_the_default()
    {
        // Each case sits on its own line; 9 matches no case and reaches default.
        const string code = "switch(a){case 1:return 10\ncase 2:return 20\ndefault:return 30}";
        Assert.Equal(10, Run("a", code, "1"));
        Assert.Equal(20, Run("a", code, "2"));
        Assert.Equal(30, Run("a", code, "9"));
    }

    [Fact]
    public void Chains_of_one_operator_run_left_to_right()
    {
        // Left to right, 10 - 4 - 1 = 5, where grouping from the right would give 10 - 3 = 7;
        // likewise 20 / 2 / 2 = 5 and 16 >> 1 >> 1 = 4.
        Assert.Equal(5, Run("a,b", "return a-b-1", "10", "4"));
        Assert.Equal(5, Run("a", "return a/2/2", "20"));
        Assert.Equal(4, Run("a", "return a>>1>>1", "16"));
    }

    [Fact]
    public void Increment_and_decrement_update_the_variable()
    {
        Assert.Equal("6", Run("a", "a++;return a", "5"));
        Assert.Equal(5, Run("a", "return a++", "5"));
        Assert.Equal(6, Run("a", "return ++a", "5"));
        Assert.Equal(5, Run("a", "return a--", "5"));
        Assert.Equal("4", Run("a", "a--;return a", "5"));
        // Postfix returns the old value, so 5 + 7 = 12; a++ - a++ reads 5 then 6 for -1, and ++a +
        // a reads 6 twice for 12.
        Assert.Equal(12, Run("a,b", "return a++ + b++", "5", "7"));
        Assert.Equal(-1, Run("a", "return a++ - a++", "5"));
        Assert.Equal(12, Run("a", "return ++a + a", "5"));
    }

    [Fact]
    public void Text_after_an_indexed_member_is_evaluated()
    {
        // a[0] of "abc" is "a", with length 1; in the next line, 1 + 3 = 4.
        Assert.Equal(1, Run("a", "return a[0].length", "abc"));
        Assert.Equal(4, Run("a", "return a[1].length+a.length", "abc"));
    }

    [Fact]
    public void Calls_of_script_functions_return_their_result()
    {
        // g doubles 5 to 10 and f adds 1; the second script calls g with no arguments.
        Assert.Equal(11, Call("function g(a){return a*2}function f(a){return g(a)+1}", "f", "5"));
        Assert.Equal(7, Call("function g(){return 7}function f(a){return g()}", "f", "1"));
    }

    [Fact]
    public void Helper_object_keys_may_be_double_quoted()
    {
        // One key is double-quoted and the other single-quoted; "hello" reversed is olleh, and
        // splice(0,1) leaves lleh.
        var script = "var Xy={\"ab\":function(a){a.reverse()},'cd':function(a,b){a.splice(0,b)}};" +
                     "function f(a){a=a.split(\"\");Xy.ab(a);Xy.cd(a,1);return a.join(\"\")};";
        Assert.Equal("lleh", Call(script, "f", "hello"));
    }

    [Fact]
    public void Errors_are_reported()
    {
        Assert.ThrowsAny<Exception>(() => new JSInterpreter("function f(a){return a}").extract_function("g"));
        // The < operator is reported as unsupported. Names with no value raise
        // KeyNotFoundException, whether a missing second argument or c inside a switch case or a
        // loop body.
        Assert.StartsWith("Unsupported JS expression", Assert.Throws<Exception>(() => Run("a", "return a<1", "1")).Message);
        Assert.Throws<KeyNotFoundException>(() => Run("a,b", "return b", "1"));
        Assert.Throws<KeyNotFoundException>(() => Run("a", "switch(a){case 1:return c;default:return 5}", "1"));
        Assert.Throws<KeyNotFoundException>(() => Run("a", "var b=[1,2,];for(i=0;b[i];i++){a+=c};return a", "1"));
    }
}
