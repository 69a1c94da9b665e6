// Excel's part, and no more: registers the add-in as regasm would, loads it as Excel loads an
// XLL, evaluates the formulas given on the command line and prints their values.
//   AceSheet.exe --register | --unregister
//   AceSheet.exe [--seconds N] 'ACE("TA25","last")' ...
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using AddinExpress.MSO;
using Microsoft.Win32;
using Excel = Microsoft.Office.Interop.Excel;

namespace AceSheet
{
  /// <summary>
  /// Acts as a minimal Excel host from the command line. It either runs the add-in assembly's COM
  /// register or unregister hooks, or it loads every add-in listed in the user's registry and
  /// evaluates each formula argument by calling the matching static method of that add-in's
  /// XLLContainer. Evaluation repeats once a second so that real-time values, which first come back
  /// as "Loading..." or #N/A, have time to arrive. Quit on a fresh Application then ends the topics
  /// and servers that the formulas started.
  /// </summary>
  static class Program
  {
    static int Main(string[] args)
    {
      if (args.Length == 1 && (args[0] == "--register" || args[0] == "--unregister"))
      {
        Register(typeof(AceAddin.XLLModule).Assembly, args[0] == "--register" ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute));
        return 0;
      }

      var seconds = 10;
      var formulas = new List<string>();
      for (int i = 0; i < args.Length; i++)
      {
        if (args[i] == "--seconds")
          seconds = int.Parse(args[++i]);
        else
          formulas.Add(args[i]);
      }

      var functions = LoadAddins();
      var values = new object[formulas.Count];
      // Each pass s evaluates every formula again. With seconds = 10 there are at most 11 passes
      // and 10 one-second sleeps, and --seconds 0 evaluates only once. Calling a function again is
      // what makes its RTD call ask the server for the latest value.
      for (int s = 0; ; s++)
      {
        for (int i = 0; i < formulas.Count; i++)
          values[i] = Evaluate(functions, formulas[i]);
        // recalculate every second, as Excel does when RTD values change, until all arrived
        if (s >= seconds || values.All(v => !"Loading...".Equals(v) && !ADXExcelError.xlErrorNA.Equals(v)))
          break;
        Thread.Sleep(1000);
      }

      for (int i = 0; i < formulas.Count; i++)
        Console.WriteLine("{0} = {1}", formulas[i], Display(values[i]));

      // Application keeps its sheet in static fields, so a new instance's Quit disconnects every
      // topic and terminates every RTD server that the evaluations connected.
      new Excel.Application().Quit();
      return 0;
    }

    // what regasm does: each type's [ComRegisterFunction] (or unregister) methods, with the type
    static void Register(Assembly assembly, Type attribute)
    {
      // Static with DeclaredOnly takes each type's own static methods, public or not. The
      // attribute is not looked up through inheritance, and the method receives the type, as
      // regasm passes it.
      foreach (var type in assembly.GetTypes())
        foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly))
          if (method.IsDefined(attribute, false))
            method.Invoke(null, new object[] { type });
    }

    // makes each registered XLL module and takes the worksheet functions of its XLLContainer
    static Dictionary<string, MethodInfo> LoadAddins()
    {
      // Lookup is case-insensitive, so ace(...) finds ACE, and a later add-in's function of the
      // same name replaces an earlier one.
      var functions = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
      using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Excel\Addins"))
      {
        foreach (var name in key == null ? new string[0] : key.GetValueNames())
        {
          // Each value holds an assembly-qualified type name, and GetType throws if the type
          // cannot be loaded. The module is constructed so that it exists before its functions
          // run; the instance itself is not kept.
          var type = Type.GetType((string)key.GetValue(name), true);
          Activator.CreateInstance(type);
          var container = type.GetNestedType("XLLContainer", BindingFlags.Public | BindingFlags.NonPublic);
          foreach (var method in container.GetMethods(BindingFlags.Public | BindingFlags.Static))
            functions[method.Name] = method;
        }
      }
      if (functions.Count == 0)
        Console.Error.WriteLine("No add-in is registered: run AceSheet.exe --register first.");
      return functions;
    }

    static object Evaluate(Dictionary<string, MethodInfo> functions, string formula)
    {
      // Example: for ACE("TA25","last"), open is 3, the name is ACE, and the 13 characters between
      // the parentheses go to SplitArgs. No parenthesis, no closing one or an unknown name gives
      // #NAME?.
      var open = formula.IndexOf('(');
      MethodInfo method;
      if (open < 0 || !formula.EndsWith(")") || !functions.TryGetValue(formula.Substring(0, open).Trim(), out method))
        return ADXExcelError.xlErrorName;

      var args = SplitArgs(formula.Substring(open + 1, formula.Length - open - 2));
      var pars = method.GetParameters();
      var values = new object[pars.Length];
      try
      {
        for (int i = 0; i < pars.Length; i++)
        {
          // A missing argument, whether trailing or empty, becomes Missing.Value for an object
          // parameter, default(T) for a value type, such as 0 for int, and null otherwise. Extra
          // arguments are dropped. Other arguments are converted to the parameter type, so 5.0
          // reaches an int parameter as 5.
          var t = pars[i].ParameterType;
          var arg = i < args.Count ? args[i] : null;
          if (arg == null)
            values[i] = t == typeof(object) ? Missing.Value : (t.IsValueType ? Activator.CreateInstance(t) : null);
          else
            values[i] = t == typeof(object) ? arg : Convert.ChangeType(arg, t);
        }
        return method.Invoke(null, values);
      }
      catch (Exception)
      {
        // a function that fails, or an argument of the wrong kind
        return ADXExcelError.xlErrorValue;
      }
    }

    // arguments as Excel passes them: text in double quotes, a number, or missing (null)
    static List<object> SplitArgs(string text)
    {
      var args = new List<object>();
      // Blank text gives no arguments at all, while a lone comma gives two nulls.
      if (text.Trim() == "")
        return args;
      var cur = "";
      var quoted = false;
      var inQuotes = false;
      // Running i up to text.Length lets the end of the text close the last argument the way a
      // comma does. Example: "a""b", 5, gives the string a"b, the double 5 and null. Unquoted
      // spaces are dropped, so 1 2 reads as 12.
      for (int i = 0; i <= text.Length; i++)
      {
        if (i == text.Length || (text[i] == ',' && !inQuotes))
        {
          if (quoted)
            args.Add(cur);
          else if (cur.Trim() == "")
            args.Add(null);
          else
            args.Add(double.Parse(cur, System.Globalization.CultureInfo.InvariantCulture));
          cur = "";
          quoted = false;
        }
        else if (text[i] == '"')
        {
          if (inQuotes && i + 1 < text.Length && text[i + 1] == '"')
            cur += text[++i];
          else
            inQuotes = !inQuotes;
          quoted = true;
        }
        else if (inQuotes || !char.IsWhiteSpace(text[i]))
          cur += text[i];
      }
      return args;
    }

    /// <summary>
    /// Errors show as Excel writes them, and any value not listed shows as #N/A. Dates use a fixed
    /// format, and everything else goes through Convert.ToString, which gives an empty string for
    /// null.
    /// </summary>
    static string Display(object value)
    {
      if (value is ADXExcelError)
      {
        switch ((ADXExcelError)value)
        {
          case ADXExcelError.xlErrorNull: return "#NULL!";
          case ADXExcelError.xlErrorDiv0: return "#DIV/0!";
          case ADXExcelError.xlErrorValue: return "#VALUE!";
          case ADXExcelError.xlErrorRef: return "#REF!";
          case ADXExcelError.xlErrorName: return "#NAME?";
          case ADXExcelError.xlErrorNum: return "#NUM!";
          default: return "#N/A";
        }
      }
      if (value is DateTime)
        return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss");
      return Convert.ToString(value);
    }
  }
}
