// Stand-in for Add-in Express's XLL module (AddinExpress.MSO), which no package registry serves:
// a small working replacement with the members that the add-in calls. Worksheet functions reach
// Excel's RTD function through CallWorksheetFunction; registration records the module's type in
// the registry, where the host finds it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Win32;
using Excel = Microsoft.Office.Interop.Excel;

namespace AddinExpress.MSO
{
  public enum ADXExcelWorksheetFunction
  {
    RTD
  }

  // error values of Excel's C API; Excel's own error codes are these plus 2000
  public enum ADXExcelError
  {
    xlErrorNull = 0,
    xlErrorDiv0 = 7,
    xlErrorValue = 15,
    xlErrorRef = 23,
    xlErrorName = 29,
    xlErrorNum = 36,
    xlErrorNA = 42
  }

  public class ADXXLLModule : Component
  {
    // the host's list of add-ins: value name = type name, value = assembly-qualified type name
    const string AddinsKey = @"Software\Microsoft\Office\Excel\Addins";

    public static ADXXLLModule CurrentInstance { get; private set; }

    public object HostApplication { get; private set; }

    public string AddinName { get; set; }

    public ADXXLLModule()
    {
      HostApplication = new Excel.Application();
      CurrentInstance = this;
    }

    public virtual IContainer GetContainer()
    {
      return null;
    }

    // args: prog id, server, then the topic strings
    public object CallWorksheetFunction(ADXExcelWorksheetFunction func, params object[] args)
    {
      var topics = new object[args.Length - 2];
      Array.Copy(args, 2, topics, 0, topics.Length);

      var res = ((Excel._Application)HostApplication).RTD(args[0], args[1], topics);
      if (res is Excel.XlCVError)
        return (ADXExcelError)((int)res - 2000);
      return res;
    }

    public static void RegisterXLLInternal(Type t)
    {
      using (var key = Registry.CurrentUser.CreateSubKey(AddinsKey))
        key.SetValue(t.FullName, t.AssemblyQualifiedName);
    }

    public static void UnregisterXLLInternal(Type t)
    {
      using (var key = Registry.CurrentUser.OpenSubKey(AddinsKey, true))
        if (key != null)
          key.DeleteValue(t.FullName, false);
    }
  }

  public class ADXExcelFunctionCategory : Component
  {
    public ADXExcelFunctionCategory(IContainer container)
    {
      container.Add(this);
    }

    public string CategoryName { get; set; }

    public List<ADXExcelFunctionDescriptor> FunctionDescriptors { get; } = new List<ADXExcelFunctionDescriptor>();
  }

  public class ADXExcelFunctionDescriptor : Component
  {
    public ADXExcelFunctionDescriptor(IContainer container)
    {
      container.Add(this);
    }

    public string FunctionName { get; set; }

    public bool IsVolatile { get; set; }

    public List<ADXExcelParameterDescriptor> ParameterDescriptors { get; } = new List<ADXExcelParameterDescriptor>();
  }

  public class ADXExcelParameterDescriptor : Component
  {
    public ADXExcelParameterDescriptor(IContainer container)
    {
      container.Add(this);
    }

    public string ParameterName { get; set; }
  }
}
