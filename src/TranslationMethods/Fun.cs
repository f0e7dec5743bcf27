/*
 * Holds a fragment of SQL text together with the TranslationMethods that produced it, so that C#
 * operators on fragments build larger SQL expressions. Each operator joins the two sides' text
 * with a SQL operator symbol. A non-Fun operand is first turned into SQL by FunOrWrap, while a Fun
 * operand contributes its Text unchanged. No parentheses are added, so grouping in the emitted SQL
 * follows the database's own precedence unless a caller wraps a side with BRACKET. Results convert
 * implicitly to string.
 */
namespace CMS.DataPersistence.TranslationMethods;

/// <summary>
/// Immutable value; a default instance carries null for both properties.
/// </summary>
public readonly struct Fun
{
    /// <summary>
    /// The TranslationMethods reference is kept so that later operators render non-Fun operands
    /// with the same FunctionMapper and SQL dialect.
    /// </summary>
    public Fun(string text, TranslationMethods translationMethods)
    {
        Text = text;
        TranslationMethods = translationMethods;
    }

    public string    Text               { get; }
    public TranslationMethods TranslationMethods { get; }

    public override string ToString()
    {
        return Text;
    }

    /// <summary>
    /// Example: a Fun with Text "price" plus the number 2 yields "price+" followed by whatever
    /// FunOrWrap renders for 2 through the FunctionMapper.
    /// </summary>
    public static Fun operator +(Fun fun, object obj)
    {
        return new Fun(fun.Text + "+" + fun.TranslationMethods.FunOrWrap(obj), fun.TranslationMethods);
    }

    /// <summary>
    /// With the plain object on the left, the rendered value comes first, keeping operand order as
    /// written in C#.
    /// </summary>
    public static Fun operator +(object obj, Fun fun)
    {
        return new Fun(fun.TranslationMethods.FunOrWrap(obj) + "+" + fun.Text, fun.TranslationMethods);
    }

    /// <summary>
    /// When both sides are Fun, the result carries the right operand's TranslationMethods.
    /// </summary>
    public static Fun operator +(Fun obj, Fun fun)
    {
        return new Fun(obj.Text + "+" + fun.Text, fun.TranslationMethods);
    }

    public static Fun operator -(Fun fun, object obj)
    {
        return new Fun(fun.Text + "-" + fun.TranslationMethods.FunOrWrap(obj), fun.TranslationMethods);
    }

    public static Fun operator -(object obj, Fun fun)
    {
        return new Fun(fun.TranslationMethods.FunOrWrap(obj) + "-" + fun.Text, fun.TranslationMethods);
    }

    public static Fun operator -(Fun obj, Fun fun)
    {
        return new Fun(obj.Text + "-" + fun.Text, fun.TranslationMethods);
    }

    public static Fun operator *(Fun fun, object obj)
    {
        return new Fun(fun.Text + "*" + fun.TranslationMethods.FunOrWrap(obj), fun.TranslationMethods);
    }

    public static Fun operator *(object obj, Fun fun)
    {
        return new Fun(fun.TranslationMethods.FunOrWrap(obj) + "*" + fun.Text, fun.TranslationMethods);
    }

    public static Fun operator *(Fun obj, Fun fun)
    {
        return new Fun(obj.Text + "*" + fun.Text, fun.TranslationMethods);
    }

    public static Fun operator /(Fun fun, object obj)
    {
        return new Fun(fun.Text + "/" + fun.TranslationMethods.FunOrWrap(obj), fun.TranslationMethods);
    }

    public static Fun operator /(object obj, Fun fun)
    {
        return new Fun(fun.TranslationMethods.FunOrWrap(obj) + "/" + fun.Text, fun.TranslationMethods);
    }

    public static Fun operator /(Fun obj, Fun fun)
    {
        return new Fun(obj.Text + "/" + fun.Text, fun.TranslationMethods);
    }

    public static Fun operator %(Fun fun, object obj)
    {
        return new Fun(fun.Text + "%" + fun.TranslationMethods.FunOrWrap(obj), fun.TranslationMethods);
    }

    public static Fun operator %(object obj, Fun fun)
    {
        return new Fun(fun.TranslationMethods.FunOrWrap(obj) + "%" + fun.Text, fun.TranslationMethods);
    }

    public static Fun operator %(Fun obj, Fun fun)
    {
        return new Fun(obj.Text + "%" + fun.Text, fun.TranslationMethods);
    }

    public static Fun operator &(Fun fun, object obj)
    {
        return new Fun(fun.Text + "&" + fun.TranslationMethods.FunOrWrap(obj), fun.TranslationMethods);
    }

    public static Fun operator &(object obj, Fun fun)
    {
        return new Fun(fun.TranslationMethods.FunOrWrap(obj) + "&" + fun.Text, fun.TranslationMethods);
    }

    public static Fun operator &(Fun obj, Fun fun)
    {
        return new Fun(obj.Text + "&" + fun.Text, fun.TranslationMethods);
    }

    public static Fun operator ^(Fun fun, object obj)
    {
        return new Fun(fun.Text + "^" + fun.TranslationMethods.FunOrWrap(obj), fun.TranslationMethods);
    }

    public static Fun operator ^(object obj, Fun fun)
    {
        return new Fun(fun.TranslationMethods.FunOrWrap(obj) + "^" + fun.Text, fun.TranslationMethods);
    }

    public static Fun operator ^(Fun obj, Fun fun)
    {
        return new Fun(obj.Text + "^" + fun.Text, fun.TranslationMethods);
    }

    /// <summary>
    /// Comparison operators return Fun rather than bool, so a C# expression such as a &gt; 5
    /// produces SQL text instead of being evaluated.
    /// </summary>
    public static Fun operator >(Fun fun, object obj)
    {
        return new Fun(fun.Text + ">" + fun.TranslationMethods.FunOrWrap(obj), fun.TranslationMethods);
    }

    public static Fun operator >(object obj, Fun fun)
    {
        return new Fun(fun.TranslationMethods.FunOrWrap(obj) + ">" + fun.Text, fun.TranslationMethods);
    }

    public static Fun operator >(Fun obj, Fun fun)
    {
        return new Fun(obj.Text + ">" + fun.Text, fun.TranslationMethods);
    }

    public static Fun operator <(Fun fun, object obj)
    {
        return new Fun(fun.Text + "<" + fun.TranslationMethods.FunOrWrap(obj), fun.TranslationMethods);
    }

    public static Fun operator <(object obj, Fun fun)
    {
        return new Fun(fun.TranslationMethods.FunOrWrap(obj) + "<" + fun.Text, fun.TranslationMethods);
    }

    public static Fun operator <(Fun obj, Fun fun)
    {
        return new Fun(obj.Text + "<" + fun.Text, fun.TranslationMethods);
    }

    /// <summary>
    /// &lt;= and &gt;= are emitted as the same two-character operators in SQL.
    /// </summary>
    public static Fun operator <=(Fun fun, object obj)
    {
        return new Fun(fun.Text + "<=" + fun.TranslationMethods.FunOrWrap(obj), fun.TranslationMethods);
    }

    public static Fun operator <=(object obj, Fun fun)
    {
        return new Fun(fun.TranslationMethods.FunOrWrap(obj) + "<=" + fun.Text, fun.TranslationMethods);
    }

    public static Fun operator <=(Fun obj, Fun fun)
    {
        return new Fun(obj.Text + "<=" + fun.Text, fun.TranslationMethods);
    }

    public static Fun operator >=(Fun fun, object obj)
    {
        return new Fun(fun.Text + ">=" + fun.TranslationMethods.FunOrWrap(obj), fun.TranslationMethods);
    }

    public static Fun operator >=(object obj, Fun fun)
    {
        return new Fun(fun.TranslationMethods.FunOrWrap(obj) + ">=" + fun.Text, fun.TranslationMethods);
    }

    public static Fun operator >=(Fun obj, Fun fun)
    {
        return new Fun(obj.Text + ">=" + fun.Text, fun.TranslationMethods);
    }

    /// <summary>
    /// C# == emits the single SQL "=", so a Fun "x" == 1 gives "x=" plus the rendered 1, and
    /// comparing two Fun values with == yields SQL text rather than a boolean.
    /// </summary>
    public static Fun operator ==(Fun fun, object obj)
    {
        return new Fun(fun.Text + "=" + fun.TranslationMethods.FunOrWrap(obj), fun.TranslationMethods);
    }

    public static Fun operator ==(object obj, Fun fun)
    {
        return new Fun(fun.TranslationMethods.FunOrWrap(obj) + "=" + fun.Text, fun.TranslationMethods);
    }

    public static Fun operator ==(Fun obj, Fun fun)
    {
        return new Fun(obj.Text + "=" + fun.Text, fun.TranslationMethods);
    }

    /// <summary>
    /// != passes through as the SQL "!=".
    /// </summary>
    public static Fun operator !=(Fun fun, object obj)
    {
        return new Fun(fun.Text + "!=" + fun.TranslationMethods.FunOrWrap(obj), fun.TranslationMethods);
    }

    public static Fun operator !=(object obj, Fun fun)
    {
        return new Fun(fun.TranslationMethods.FunOrWrap(obj) + "!=" + fun.Text, fun.TranslationMethods);
    }

    public static Fun operator !=(Fun obj, Fun fun)
    {
        return new Fun(obj.Text + "!=" + fun.Text, fun.TranslationMethods);
    }

    /// <summary>
    /// Negation only prefixes "!" to the text, with no space or brackets, so "x" becomes "!x".
    /// </summary>
    public static Fun operator !(Fun fun)
    {
        return new Fun("!" + fun.Text, fun.TranslationMethods);
    }

    /// <summary>
    /// Lets a Fun be used wherever a string is expected, yielding its Text.
    /// </summary>
    public static implicit operator string(Fun fun)
    {
        return fun.Text;
    }
}
