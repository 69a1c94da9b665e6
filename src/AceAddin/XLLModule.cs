/*
 * Exposes a set of Excel worksheet functions through an XLL module, and every function in the
 * nested container answers by calling Excel's RTD function so that an RTD server computes and
 * streams the cell value. The constructor runs InitializeComponent, which builds three function
 * categories whose descriptors set the function names, the parameter names and which functions are
 * volatile. Each container function reaches the running module through CurrentInstance and asks it
 * to call RTD. It then passes the answer through Check, which turns error text from the server
 * into a native Excel error. Date arguments are first normalised by FixDateTimeToString, and a few
 * functions have their long cluster string cut into RTD-sized pieces by GetParameters.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using AddinExpress.MSO;
using Excel = Microsoft.Office.Interop.Excel;

namespace AceAddin {
    /// <summary>
    /// Must stay COM-visible, because the ComRegisterFunction and ComUnregisterFunction hooks below
    /// run only for types that COM registration can see.
    /// </summary>
    [ComVisible(true)]
    public class XLLModule : AddinExpress.MSO.ADXXLLModule
	{
        /// <summary>
        /// Each function descriptor field names one worksheet function and owns the parameter
        /// descriptors added to it. The numeric suffixes do not follow the order in which
        /// descriptors are added, so match them through the Add calls in InitializeComponent, not
        /// by number.
        /// </summary>
        private AddinExpress.MSO.ADXExcelFunctionCategory mainFunctionsCategory;
        private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFuncAceCaption;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor1;
        private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFuncAceFunc;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor2;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor3;
        private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFuncAceStat;
        private AddinExpress.MSO.ADXExcelFunctionCategory bondsFunctionsCategory;
        private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor3;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor4;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor5;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor6;
        private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor4;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor7;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor8;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor9;
        private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor5;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor10;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor11;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor12;
        private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor6;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor13;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor14;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor15;
        private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor8;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor20;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor21;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor22;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor23;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor24;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor25;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor26;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor27;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor28;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor29;
        private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor9;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor30;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor31;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor32;
        private AddinExpress.MSO.ADXExcelFunctionCategory bsCalcFunctionCategory;
        private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor10;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelBScalcParamDescp33;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelBScalcParamDescp34;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelBScalcParamDescp35;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelBScalcParamDescp36;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelBScalcParamDescp37;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelBScalcParamDescp38;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelBScalcParamDescp39;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelBScalcParamDescp40;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelBScalcParamDescp41;
        private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor11;
        private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor1;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor33;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor34;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor35;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor36;
        private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor2;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor41;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor43;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor44;
        private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor7;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor45;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor46;
        private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor12;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor47;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor48;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor49;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor50;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor51;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor52;
        private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor13;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor16;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor17;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor18;
        private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor14;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor19;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor37;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor38;
        private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor15;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor39;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor40;
        private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor42;

        /// <summary>
        /// Owns every category, function and parameter descriptor, since each one is constructed
        /// with this container. Disposing it disposes them all, and GetContainer recreates it if it
        /// is still null.
        /// </summary>
        private IContainer components;
		
		/// <summary>
		/// The base constructor runs first, so InitializeComponent works on a fully constructed
		/// module and the descriptor tree exists as soon as the object does.
		/// </summary>
		public XLLModule() : base() {
			InitializeComponent();
        }

		/// <summary>
		/// Creates all components first and wires them afterwards, so an Add call can refer to a
		/// descriptor from anywhere in the list. For example, the stage parameter is named at the
		/// very end, yet it is already the fourth parameter of ACETRADE. This yields three
		/// categories: AceMain with seven functions, AceBondCategory with six and AceOptions with
		/// three. Functions marked IsVolatile are recalculated by Excel on every recalculation, not
		/// only when their inputs change.
		/// </summary>
		private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.mainFunctionsCategory = new AddinExpress.MSO.ADXExcelFunctionCategory(this.components);
            this.adxExcelFuncAceFunc = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
            this.adxExcelParameterDescriptor2 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor3 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelFunctionDescriptor7 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
            this.adxExcelParameterDescriptor45 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor46 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor51 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor52 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelFuncAceCaption = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
            this.adxExcelParameterDescriptor1 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelFuncAceStat = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
            this.adxExcelParameterDescriptor33 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor34 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor35 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor36 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelFunctionDescriptor2 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
            this.adxExcelParameterDescriptor41 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor43 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor44 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelFunctionDescriptor12 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
            this.adxExcelParameterDescriptor47 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor48 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor49 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor50 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelFunctionDescriptor13 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
            this.adxExcelParameterDescriptor16 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor17 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor18 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelFunctionDescriptor3 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
            this.adxExcelParameterDescriptor4 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor5 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor6 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelFunctionDescriptor4 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
            this.adxExcelParameterDescriptor7 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor8 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor9 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.bondsFunctionsCategory = new AddinExpress.MSO.ADXExcelFunctionCategory(this.components);
            this.adxExcelFunctionDescriptor5 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
            this.adxExcelParameterDescriptor10 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor11 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor12 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelFunctionDescriptor6 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
            this.adxExcelParameterDescriptor13 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor14 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor15 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelFunctionDescriptor8 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
            this.adxExcelParameterDescriptor20 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor21 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor22 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor23 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor24 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor25 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor26 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor27 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor28 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor29 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelFunctionDescriptor9 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
            this.adxExcelParameterDescriptor30 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor31 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor32 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.bsCalcFunctionCategory = new AddinExpress.MSO.ADXExcelFunctionCategory(this.components);
            this.adxExcelFunctionDescriptor10 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
            this.adxExcelBScalcParamDescp33 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelBScalcParamDescp34 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelBScalcParamDescp35 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelBScalcParamDescp36 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelBScalcParamDescp37 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelBScalcParamDescp38 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelBScalcParamDescp39 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelBScalcParamDescp40 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelBScalcParamDescp41 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelFunctionDescriptor14 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
            this.adxExcelParameterDescriptor19 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor37 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor38 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelFunctionDescriptor15 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
            this.adxExcelParameterDescriptor39 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelParameterDescriptor40 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            this.adxExcelFunctionDescriptor11 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
            this.adxExcelFunctionDescriptor1 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
            this.adxExcelParameterDescriptor42 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
            // 
            // mainFunctionsCategory
            // 
            this.mainFunctionsCategory.CategoryName = "AceMain";
            this.mainFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFuncAceFunc);
            this.mainFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor7);
            this.mainFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFuncAceCaption);
            this.mainFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFuncAceStat);
            this.mainFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor2);
            this.mainFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor12);
            this.mainFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor13);
            // 
            // adxExcelFuncAceFunc
            // 
            this.adxExcelFuncAceFunc.FunctionName = "ACE";
            this.adxExcelFuncAceFunc.IsVolatile = true;
            this.adxExcelFuncAceFunc.ParameterDescriptors.Add(this.adxExcelParameterDescriptor2);
            this.adxExcelFuncAceFunc.ParameterDescriptors.Add(this.adxExcelParameterDescriptor3);
            // 
            // adxExcelParameterDescriptor2
            // 
            this.adxExcelParameterDescriptor2.ParameterName = "itemId";
            // 
            // adxExcelParameterDescriptor3
            // 
            this.adxExcelParameterDescriptor3.ParameterName = "fieldId";
            // 
            // adxExcelFunctionDescriptor7
            // 
            this.adxExcelFunctionDescriptor7.FunctionName = "ACELIST";
            this.adxExcelFunctionDescriptor7.ParameterDescriptors.Add(this.adxExcelParameterDescriptor45);
            this.adxExcelFunctionDescriptor7.ParameterDescriptors.Add(this.adxExcelParameterDescriptor46);
            this.adxExcelFunctionDescriptor7.ParameterDescriptors.Add(this.adxExcelParameterDescriptor51);
            this.adxExcelFunctionDescriptor7.ParameterDescriptors.Add(this.adxExcelParameterDescriptor52);
            // 
            // adxExcelParameterDescriptor45
            // 
            this.adxExcelParameterDescriptor45.ParameterName = "chainId";
            // 
            // adxExcelParameterDescriptor46
            // 
            this.adxExcelParameterDescriptor46.ParameterName = "itemno";
            // 
            // adxExcelParameterDescriptor51
            // 
            this.adxExcelParameterDescriptor51.ParameterName = "maxitems";
            // 
            // adxExcelParameterDescriptor52
            // 
            this.adxExcelParameterDescriptor52.ParameterName = "field";
            // 
            // adxExcelFuncAceCaption
            // 
            this.adxExcelFuncAceCaption.FunctionName = "ACECAPTION";
            this.adxExcelFuncAceCaption.ParameterDescriptors.Add(this.adxExcelParameterDescriptor1);
            // 
            // adxExcelParameterDescriptor1
            // 
            this.adxExcelParameterDescriptor1.ParameterName = "fieldId";
            // 
            // adxExcelFuncAceStat
            // 
            this.adxExcelFuncAceStat.FunctionName = "ACESTAT";
            this.adxExcelFuncAceStat.IsVolatile = true;
            this.adxExcelFuncAceStat.ParameterDescriptors.Add(this.adxExcelParameterDescriptor33);
            this.adxExcelFuncAceStat.ParameterDescriptors.Add(this.adxExcelParameterDescriptor34);
            this.adxExcelFuncAceStat.ParameterDescriptors.Add(this.adxExcelParameterDescriptor35);
            this.adxExcelFuncAceStat.ParameterDescriptors.Add(this.adxExcelParameterDescriptor36);
            // 
            // adxExcelParameterDescriptor33
            // 
            this.adxExcelParameterDescriptor33.ParameterName = "clusterStr";
            // 
            // adxExcelParameterDescriptor34
            // 
            this.adxExcelParameterDescriptor34.ParameterName = "fieldName";
            // 
            // adxExcelParameterDescriptor35
            // 
            this.adxExcelParameterDescriptor35.ParameterName = "funcName";
            // 
            // adxExcelParameterDescriptor36
            // 
            this.adxExcelParameterDescriptor36.ParameterName = "field2Name";
            // 
            // adxExcelFunctionDescriptor2
            // 
            this.adxExcelFunctionDescriptor2.FunctionName = "ACETRADE";
            this.adxExcelFunctionDescriptor2.ParameterDescriptors.Add(this.adxExcelParameterDescriptor41);
            this.adxExcelFunctionDescriptor2.ParameterDescriptors.Add(this.adxExcelParameterDescriptor43);
            this.adxExcelFunctionDescriptor2.ParameterDescriptors.Add(this.adxExcelParameterDescriptor44);
            this.adxExcelFunctionDescriptor2.ParameterDescriptors.Add(this.adxExcelParameterDescriptor42);
            // 
            // adxExcelParameterDescriptor41
            // 
            this.adxExcelParameterDescriptor41.ParameterName = "item";
            // 
            // adxExcelParameterDescriptor43
            // 
            this.adxExcelParameterDescriptor43.ParameterName = "row";
            // 
            // adxExcelParameterDescriptor44
            // 
            this.adxExcelParameterDescriptor44.ParameterName = "field";
            // 
            // adxExcelFunctionDescriptor12
            // 
            this.adxExcelFunctionDescriptor12.FunctionName = "ACETRADESTAT";
            this.adxExcelFunctionDescriptor12.ParameterDescriptors.Add(this.adxExcelParameterDescriptor47);
            this.adxExcelFunctionDescriptor12.ParameterDescriptors.Add(this.adxExcelParameterDescriptor48);
            this.adxExcelFunctionDescriptor12.ParameterDescriptors.Add(this.adxExcelParameterDescriptor49);
            this.adxExcelFunctionDescriptor12.ParameterDescriptors.Add(this.adxExcelParameterDescriptor50);
            // 
            // adxExcelParameterDescriptor47
            // 
            this.adxExcelParameterDescriptor47.ParameterName = "item";
            // 
            // adxExcelParameterDescriptor48
            // 
            this.adxExcelParameterDescriptor48.ParameterName = "field";
            // 
            // adxExcelParameterDescriptor49
            // 
            this.adxExcelParameterDescriptor49.ParameterName = "func";
            // 
            // adxExcelParameterDescriptor50
            // 
            this.adxExcelParameterDescriptor50.ParameterName = "cond";
            // 
            // adxExcelFunctionDescriptor13
            // 
            this.adxExcelFunctionDescriptor13.FunctionName = "ACEX";
            this.adxExcelFunctionDescriptor13.ParameterDescriptors.Add(this.adxExcelParameterDescriptor16);
            this.adxExcelFunctionDescriptor13.ParameterDescriptors.Add(this.adxExcelParameterDescriptor17);
            this.adxExcelFunctionDescriptor13.ParameterDescriptors.Add(this.adxExcelParameterDescriptor18);
            // 
            // adxExcelParameterDescriptor16
            // 
            this.adxExcelParameterDescriptor16.ParameterName = "contextId";
            // 
            // adxExcelParameterDescriptor17
            // 
            this.adxExcelParameterDescriptor17.ParameterName = "itemId";
            // 
            // adxExcelParameterDescriptor18
            // 
            this.adxExcelParameterDescriptor18.ParameterName = "field";
            // 
            // adxExcelFunctionDescriptor3
            // 
            this.adxExcelFunctionDescriptor3.FunctionName = "ACEYIELD";
            this.adxExcelFunctionDescriptor3.IsVolatile = true;
            this.adxExcelFunctionDescriptor3.ParameterDescriptors.Add(this.adxExcelParameterDescriptor4);
            this.adxExcelFunctionDescriptor3.ParameterDescriptors.Add(this.adxExcelParameterDescriptor5);
            this.adxExcelFunctionDescriptor3.ParameterDescriptors.Add(this.adxExcelParameterDescriptor6);
            // 
            // adxExcelParameterDescriptor4
            // 
            this.adxExcelParameterDescriptor4.ParameterName = "rate";
            // 
            // adxExcelParameterDescriptor5
            // 
            this.adxExcelParameterDescriptor5.ParameterName = "flow";
            // 
            // adxExcelParameterDescriptor6
            // 
            this.adxExcelParameterDescriptor6.ParameterName = "commission";
            // 
            // adxExcelFunctionDescriptor4
            // 
            this.adxExcelFunctionDescriptor4.FunctionName = "ACEDURATION";
            this.adxExcelFunctionDescriptor4.IsVolatile = true;
            this.adxExcelFunctionDescriptor4.ParameterDescriptors.Add(this.adxExcelParameterDescriptor7);
            this.adxExcelFunctionDescriptor4.ParameterDescriptors.Add(this.adxExcelParameterDescriptor8);
            this.adxExcelFunctionDescriptor4.ParameterDescriptors.Add(this.adxExcelParameterDescriptor9);
            // 
            // adxExcelParameterDescriptor7
            // 
            this.adxExcelParameterDescriptor7.ParameterName = "rate";
            // 
            // adxExcelParameterDescriptor8
            // 
            this.adxExcelParameterDescriptor8.ParameterName = "flow";
            // 
            // adxExcelParameterDescriptor9
            // 
            this.adxExcelParameterDescriptor9.ParameterName = "commission";
            // 
            // bondsFunctionsCategory
            // 
            this.bondsFunctionsCategory.CategoryName = "AceBondCategory";
            this.bondsFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor3);
            this.bondsFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor4);
            this.bondsFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor5);
            this.bondsFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor6);
            this.bondsFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor8);
            this.bondsFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor9);
            // 
            // adxExcelFunctionDescriptor5
            // 
            this.adxExcelFunctionDescriptor5.FunctionName = "ACECONVEXITY";
            this.adxExcelFunctionDescriptor5.IsVolatile = true;
            this.adxExcelFunctionDescriptor5.ParameterDescriptors.Add(this.adxExcelParameterDescriptor10);
            this.adxExcelFunctionDescriptor5.ParameterDescriptors.Add(this.adxExcelParameterDescriptor11);
            this.adxExcelFunctionDescriptor5.ParameterDescriptors.Add(this.adxExcelParameterDescriptor12);
            // 
            // adxExcelParameterDescriptor10
            // 
            this.adxExcelParameterDescriptor10.ParameterName = "rate";
            // 
            // adxExcelParameterDescriptor11
            // 
            this.adxExcelParameterDescriptor11.ParameterName = "flow";
            // 
            // adxExcelParameterDescriptor12
            // 
            this.adxExcelParameterDescriptor12.ParameterName = "commission";
            // 
            // adxExcelFunctionDescriptor6
            // 
            this.adxExcelFunctionDescriptor6.FunctionName = "ACEADJVAL";
            this.adxExcelFunctionDescriptor6.IsVolatile = true;
            this.adxExcelFunctionDescriptor6.ParameterDescriptors.Add(this.adxExcelParameterDescriptor13);
            this.adxExcelFunctionDescriptor6.ParameterDescriptors.Add(this.adxExcelParameterDescriptor14);
            this.adxExcelFunctionDescriptor6.ParameterDescriptors.Add(this.adxExcelParameterDescriptor15);
            // 
            // adxExcelParameterDescriptor13
            // 
            this.adxExcelParameterDescriptor13.ParameterName = "rate";
            // 
            // adxExcelParameterDescriptor14
            // 
            this.adxExcelParameterDescriptor14.ParameterName = "flow";
            // 
            // adxExcelParameterDescriptor15
            // 
            this.adxExcelParameterDescriptor15.ParameterName = "commission";
            // 
            // adxExcelFunctionDescriptor8
            // 
            this.adxExcelFunctionDescriptor8.FunctionName = "ACEFLOWEX";
            this.adxExcelFunctionDescriptor8.IsVolatile = true;
            this.adxExcelFunctionDescriptor8.ParameterDescriptors.Add(this.adxExcelParameterDescriptor20);
            this.adxExcelFunctionDescriptor8.ParameterDescriptors.Add(this.adxExcelParameterDescriptor21);
            this.adxExcelFunctionDescriptor8.ParameterDescriptors.Add(this.adxExcelParameterDescriptor22);
            this.adxExcelFunctionDescriptor8.ParameterDescriptors.Add(this.adxExcelParameterDescriptor23);
            this.adxExcelFunctionDescriptor8.ParameterDescriptors.Add(this.adxExcelParameterDescriptor24);
            this.adxExcelFunctionDescriptor8.ParameterDescriptors.Add(this.adxExcelParameterDescriptor25);
            this.adxExcelFunctionDescriptor8.ParameterDescriptors.Add(this.adxExcelParameterDescriptor26);
            this.adxExcelFunctionDescriptor8.ParameterDescriptors.Add(this.adxExcelParameterDescriptor27);
            this.adxExcelFunctionDescriptor8.ParameterDescriptors.Add(this.adxExcelParameterDescriptor28);
            this.adxExcelFunctionDescriptor8.ParameterDescriptors.Add(this.adxExcelParameterDescriptor29);
            // 
            // adxExcelParameterDescriptor20
            // 
            this.adxExcelParameterDescriptor20.ParameterName = "itemSymbol";
            // 
            // adxExcelParameterDescriptor21
            // 
            this.adxExcelParameterDescriptor21.ParameterName = "tax";
            // 
            // adxExcelParameterDescriptor22
            // 
            this.adxExcelParameterDescriptor22.ParameterName = "calcDate";
            // 
            // adxExcelParameterDescriptor23
            // 
            this.adxExcelParameterDescriptor23.ParameterName = "nextMontInflation";
            // 
            // adxExcelParameterDescriptor24
            // 
            this.adxExcelParameterDescriptor24.ParameterName = "inflationSet";
            // 
            // adxExcelParameterDescriptor25
            // 
            this.adxExcelParameterDescriptor25.ParameterName = "coupon";
            // 
            // adxExcelParameterDescriptor26
            // 
            this.adxExcelParameterDescriptor26.ParameterName = "nextCoupon";
            // 
            // adxExcelParameterDescriptor27
            // 
            this.adxExcelParameterDescriptor27.ParameterName = "linkAssetValue";
            // 
            // adxExcelParameterDescriptor28
            // 
            this.adxExcelParameterDescriptor28.ParameterName = "earlyRedemption";
            // 
            // adxExcelParameterDescriptor29
            // 
            this.adxExcelParameterDescriptor29.ParameterName = "price";
            // 
            // adxExcelFunctionDescriptor9
            // 
            this.adxExcelFunctionDescriptor9.FunctionName = "ACEFLOWCELL";
            this.adxExcelFunctionDescriptor9.IsVolatile = true;
            this.adxExcelFunctionDescriptor9.ParameterDescriptors.Add(this.adxExcelParameterDescriptor30);
            this.adxExcelFunctionDescriptor9.ParameterDescriptors.Add(this.adxExcelParameterDescriptor31);
            this.adxExcelFunctionDescriptor9.ParameterDescriptors.Add(this.adxExcelParameterDescriptor32);
            // 
            // adxExcelParameterDescriptor30
            // 
            this.adxExcelParameterDescriptor30.ParameterName = "flow";
            // 
            // adxExcelParameterDescriptor31
            // 
            this.adxExcelParameterDescriptor31.ParameterName = "line";
            // 
            // adxExcelParameterDescriptor32
            // 
            this.adxExcelParameterDescriptor32.ParameterName = "field";
            // 
            // bsCalcFunctionCategory
            // 
            this.bsCalcFunctionCategory.CategoryName = "AceOptions";
            this.bsCalcFunctionCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor10);
            this.bsCalcFunctionCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor14);
            this.bsCalcFunctionCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor15);
            // 
            // adxExcelFunctionDescriptor10
            // 
            this.adxExcelFunctionDescriptor10.FunctionName = "ACALCBS";
            this.adxExcelFunctionDescriptor10.IsVolatile = true;
            this.adxExcelFunctionDescriptor10.ParameterDescriptors.Add(this.adxExcelBScalcParamDescp33);
            this.adxExcelFunctionDescriptor10.ParameterDescriptors.Add(this.adxExcelBScalcParamDescp34);
            this.adxExcelFunctionDescriptor10.ParameterDescriptors.Add(this.adxExcelBScalcParamDescp35);
            this.adxExcelFunctionDescriptor10.ParameterDescriptors.Add(this.adxExcelBScalcParamDescp36);
            this.adxExcelFunctionDescriptor10.ParameterDescriptors.Add(this.adxExcelBScalcParamDescp37);
            this.adxExcelFunctionDescriptor10.ParameterDescriptors.Add(this.adxExcelBScalcParamDescp38);
            this.adxExcelFunctionDescriptor10.ParameterDescriptors.Add(this.adxExcelBScalcParamDescp39);
            this.adxExcelFunctionDescriptor10.ParameterDescriptors.Add(this.adxExcelBScalcParamDescp40);
            this.adxExcelFunctionDescriptor10.ParameterDescriptors.Add(this.adxExcelBScalcParamDescp41);
            // 
            // adxExcelBScalcParamDescp33
            // 
            this.adxExcelBScalcParamDescp33.ParameterName = "greek";
            // 
            // adxExcelBScalcParamDescp34
            // 
            this.adxExcelBScalcParamDescp34.ParameterName = "isCall";
            // 
            // adxExcelBScalcParamDescp35
            // 
            this.adxExcelBScalcParamDescp35.ParameterName = "strike";
            // 
            // adxExcelBScalcParamDescp36
            // 
            this.adxExcelBScalcParamDescp36.ParameterName = "days";
            // 
            // adxExcelBScalcParamDescp37
            // 
            this.adxExcelBScalcParamDescp37.ParameterName = "sigma";
            // 
            // adxExcelBScalcParamDescp38
            // 
            this.adxExcelBScalcParamDescp38.ParameterName = "interest";
            // 
            // adxExcelBScalcParamDescp39
            // 
            this.adxExcelBScalcParamDescp39.ParameterName = "stkprice";
            // 
            // adxExcelBScalcParamDescp40
            // 
            this.adxExcelBScalcParamDescp40.ParameterName = "baseAssetInterest";
            // 
            // adxExcelBScalcParamDescp41
            // 
            this.adxExcelBScalcParamDescp41.ParameterName = "multi";
            // 
            // adxExcelFunctionDescriptor14
            // 
            this.adxExcelFunctionDescriptor14.FunctionName = "ACEBSFIND";
            this.adxExcelFunctionDescriptor14.ParameterDescriptors.Add(this.adxExcelParameterDescriptor19);
            this.adxExcelFunctionDescriptor14.ParameterDescriptors.Add(this.adxExcelParameterDescriptor37);
            this.adxExcelFunctionDescriptor14.ParameterDescriptors.Add(this.adxExcelParameterDescriptor38);
            // 
            // adxExcelParameterDescriptor19
            // 
            this.adxExcelParameterDescriptor19.ParameterName = "item";
            // 
            // adxExcelParameterDescriptor37
            // 
            this.adxExcelParameterDescriptor37.ParameterName = "jumpStrike";
            // 
            // adxExcelParameterDescriptor38
            // 
            this.adxExcelParameterDescriptor38.ParameterName = "jumpExpiration";
            // 
            // adxExcelFunctionDescriptor15
            // 
            this.adxExcelFunctionDescriptor15.FunctionName = "ACEATM";
            this.adxExcelFunctionDescriptor15.ParameterDescriptors.Add(this.adxExcelParameterDescriptor39);
            this.adxExcelFunctionDescriptor15.ParameterDescriptors.Add(this.adxExcelParameterDescriptor40);
            // 
            // adxExcelParameterDescriptor39
            // 
            this.adxExcelParameterDescriptor39.ParameterName = "baseAsset";
            // 
            // adxExcelParameterDescriptor40
            // 
            this.adxExcelParameterDescriptor40.ParameterName = "expirationType";
            // 
            // adxExcelParameterDescriptor42
            // 
            this.adxExcelParameterDescriptor42.ParameterName = "stage";
            // 
            // XLLModule
            // 
            this.AddinName = "AceExcelAddIn";

        }

		/// <summary>
		/// Hands the base class the container that owns the descriptors.
		/// </summary>
		public override System.ComponentModel.IContainer GetContainer() {
			// Covers a call that arrives before InitializeComponent has set the field, so callers
			// never receive null.
			if ((this.components == null)) {
				this.components = new System.ComponentModel.Container();
			}
			return this.components;
		}
		
        /// <summary>
        /// Runs during COM registration of the assembly, for example through regasm. The base class
        /// does the XLL-specific registration work for type t.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterXLL(Type t) {
            ADXXLLModule.RegisterXLLInternal(t);
        }

        /// <summary>
        /// Counterpart that runs on unregistration and undoes what RegisterXLL set up for the same
        /// type.
        /// </summary>
        [ComUnregisterFunction]
        public static void UnregisterXLL(Type t) {
            ADXXLLModule.UnregisterXLLInternal(t);
        }

        /// <summary>
        /// Uses as rather than a cast, so it yields null instead of throwing when the host object
        /// is not an Excel application.
        /// </summary>
        public Excel._Application ExcelApp {
			get {
				return (this.HostApplication as Excel._Application);
			}
        }

        #region xll container
        /// <summary>
        /// Holds the worksheet functions as public static methods. Apart from the date threshold
        /// none of them keeps state, and all follow one pattern: build the RTD arguments, call
        /// through the current module, then map error strings with Check.
        /// </summary>
        internal static class XLLContainer
        {
            /// <summary>
            /// Smallest serial number, in OLE Automation days, that FixDateTimeToString treats as a
            /// date. A smaller number, such as a count of 30, is passed through as a plain number.
            /// </summary>
            private static double OADate01011970 = 25569;
            /// <summary>
            /// Looked up afresh on every call, and every function dereferences it without a null
            /// check. It must therefore resolve to this module whenever Excel evaluates one of
            /// these functions.
            /// </summary>
            internal static XLLModule Module { get { return CurrentInstance as XLLModule; } }       

            /// <summary>
            /// Each worksheet function passes its arguments to Excel's RTD function with
            /// "Solvelin.AceRTDServer" as prog id, the local machine as server, and "AceFunction"
            /// plus a function key as topics. Excel keeps the cell subscribed and recalculates it
            /// when the server sends a new value.
            /// </summary>
            public static object ACE(object item, string field)
            {
                // The key sent after "AceFunction" is chosen per function and does not always
                // match the method's spelling: Ace, AceX, AceCaption, AceHist and AceHistRate are
                // mixed case, while most others are upper case. Keep each key as sent when
                // renaming a method.
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "Ace", item, field));
            }
            /// <summary>
            /// The topics follow the method's own argument order after the key: item, context, then
            /// field.
            /// </summary>
            public static object ACEX(object itemId, object contextId, string field) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "AceX", itemId, contextId, field));
            }
            public static object ACECAPTION(string field) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "AceCaption", field));
            }
            /// <summary>
            /// Unlike ACE, the cluster string goes through GetParameters, which may split it into
            /// several topics. The server then receives a variable number of leading pieces,
            /// followed by itemno, maxitems and field. ToString is called on clusterStr, so a null
            /// argument throws before any RTD call.
            /// </summary>
            public static object ACELIST(object clusterStr, int itemno, [Optional] int maxitems, [Optional] string field) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, GetParameters("ACELIST", clusterStr.ToString(), itemno, maxitems, field)));
            }
            /// <summary>
            /// Same argument layout as ACELIST; only the key differs.
            /// </summary>
            public static object ACEGRID(object clusterStr, int itemno, [Optional] int maxitems, [Optional] string field) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, GetParameters("ACEGRID", clusterStr.ToString(), itemno, maxitems, field)));
            }
            /// <summary>
            /// After the cluster pieces only param follows, so the argument array is the four fixed
            /// entries, the pieces, and one more value.
            /// </summary>
            public static object ACECONTEXT(object clusterStr, [Optional] string param) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, GetParameters("ACECONTEXT", clusterStr.ToString(), param)));
            }
            /// <summary>
            /// Passes clusterStr whole as a single topic without splitting, so the 255-character
            /// piece logic of GetParameters does not apply here.
            /// </summary>
            public static object ACECLUSTER(object clusterStr) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACECLUSTER", clusterStr));
            }
            public static object ACETRADE(object item, [Optional] object row, [Optional] string field, [Optional] string stage) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACETRADE", item, row, field, stage));
            }
            public static object ACETRADESTAT(object item, [Optional] string field, [Optional] string func, [Optional] string cond, [Optional] string precond) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACETRADESTAT", item, field, func, cond, precond));
            }
            public static object ACOREPROP(string prop) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACOREPROP", prop));
            }
            /// <summary>
            /// Its descriptor is volatile, so every recalculation comes back through this path and
            /// rebuilds the split argument array.
            /// </summary>
            public static object ACESTAT(object clusterStr, string fieldName, string funcName, string field2Name) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, GetParameters("ACESTAT", clusterStr.ToString(), fieldName, funcName, field2Name)));
            }
            public static object ACEPARAM(string symbol, string param) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACEPARAM", symbol, param));
            }
            public static object ACEFIELDINFO(string field, string prop) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACEFIELDINFO", field, prop));
            }
            public static object ACELOOKUP(object cluster, object field, object val, object stat, object outfield) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACELOOKUP", cluster, field, val, stat, outfield));
            }
            /// <summary>
            /// greek is marked optional although it comes first. Every input is sent unchanged,
            /// with no date or number conversion here.
            /// </summary>
            public static object ACALCBS([Optional] string greek, object isCall, object strike, object days, object sigma, object interest, object stkprice, [Optional] object baseAssetInterest, [Optional] object multi) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACALCBS", greek, isCall, strike, days, sigma, interest, stkprice, baseAssetInterest, multi));
            }
            public static object ACEBSFIND(object item, [Optional] string jumpStrike, [Optional] string jumpExpiration) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACEBSFIND", item, jumpStrike, jumpExpiration));
            }
            public static object ACALCBSIMPV(object price, object iscall, object strike, object days, object irate, object stkprice, [Optional] object baseIrate, [Optional] object mult) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACALCBSIMPV", price, iscall, strike, days, irate, stkprice, baseIrate, mult));
            }
            public static object ACALCBSIMPS(object price, object iscall, object strike, object days, object sigma, object irate, [Optional] object baseIrate, [Optional] object mult) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACALCBSIMPS", price, iscall, strike, days, sigma, irate, baseIrate, mult));
            }
            public static object ACEATM(string baseAsset, [Optional] string expirationType, [Optional] string optKind) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACEATM", baseAsset, expirationType, optKind));
            }
            public static object ACEBOND(object item, object field, [Optional] object rate, [Optional] object calcDate, [Optional] object coupon, [Optional] object nvc, [Optional] object nminf, [Optional] object linkedAsset, [Optional] object tax, [Optional] object commission, [Optional] object taxMode, [Optional] object buyer, [Optional] object infsetName)
            {
                // Only calcDate is normalised; every other bond argument reaches the server
                // exactly as Excel supplied it.
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACEBOND", item, field, rate, FixDateTimeToString(calcDate), coupon, nvc, nminf, linkedAsset, tax, commission, taxMode, buyer, infsetName));
            }
            public static object ACEFLOWCELL(object item, object row, object field, [Optional] object rate, [Optional] string calcDate, [Optional] object coupon, [Optional] object nvc, [Optional] object nminf, [Optional] object linkedAsset, [Optional] object tax, [Optional] object commission, [Optional] object taxMode, [Optional] object buyer, [Optional] object infsetName) {
                // calcDate is typed string here, so FixDateTimeToString takes its string branch.
                // It rewrites "rt" in any case, text that parses as a date, and numeric text at or
                // above the threshold; any other text is sent as typed.
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACEFLOWCELL", item, row, field, rate, FixDateTimeToString(calcDate), coupon, nvc, nminf, linkedAsset, tax, commission, taxMode, buyer, infsetName));
            }
            public static object ACENS(object item, object tau, object beta1, object beta2, object beta3, [Optional] object rate, [Optional] string calcDate, [Optional] object coupon, [Optional] object nvc, [Optional] object nminf, [Optional] object linkedAsset, [Optional] object tax, [Optional] object commission, [Optional] object taxMode, [Optional] object buyer, [Optional] object infsetName) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACENS", item, tau, beta1, beta2, beta3, rate, FixDateTimeToString(calcDate), coupon, nvc, nminf, linkedAsset, tax, commission, taxMode, buyer, infsetName));
            }
            public static object ANSDISC(object years, object tau, object beta1, object beta2, object beta3) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ANSDISC", years, tau, beta1, beta2, beta3));
            }
            public static object ACEFLOWF(object item, object row, object field, [Optional] object row2, [Optional] object  infsetName) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACEFLOWF", item, row, field, row2, infsetName));
            }
            public static object ACEYIELD(object item, [Optional] object rate, [Optional] string calcDate, [Optional] object tax, [Optional] object commission)
            {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACEYIELD", item, rate, FixDateTimeToString(calcDate), tax, commission));
            }
            public static object ACEFIN(object item, object field, [Optional] string finkind, [Optional] object findate) {
                // findate is an object, so a date cell that arrives as a double at or above the
                // threshold is converted to text, while a small number is sent as a number.
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACEFIN", item, field, finkind, FixDateTimeToString(findate)));
            }
            public static object ACALCINF(object date) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACALCINF", FixDateTimeToString(date)));
            }
            /// <summary>
            /// Produces the date text sent to the server, and null becomes an empty string.
            /// DateTime values, doubles at or above the threshold, and strings that parse as dates
            /// or as numbers at or above the threshold all become day/month/two-digit-year text
            /// with a 24-hour time. Example: the double 30.0 is below 25569 and comes back as the
            /// same double, and the string "RT" becomes "rt".
            /// </summary>
            private static object FixDateTimeToString(object o) {
                if (o == null)
                    return "";
                if (o is DateTime)
                {
                    DateTime d = (DateTime)o;
                    // In a custom format, '/' and ':' stand for the current culture's date and
                    // time separators. The text sent can therefore differ between machines with
                    // different regional settings.
                    return d.ToString("dd/MM/yy HH:mm:ss");
                }
                else if (o is double)
                {
                    double d = (double)o;
                    // A double below the threshold leaves this branch without returning and falls
                    // through to the final return, keeping its numeric type.
                    if (d >= OADate01011970)
                    {
                        DateTime dt = DateTime.FromOADate(d);
                        return dt.ToString("dd/MM/yy HH:mm:ss");
                    }
                }
                else if (o is string)
                {
                    string s = (string)o;
                    // Tested before any parsing, so this marker always reaches the server in lower
                    // case, whatever case was typed.
                    if (s.ToLower() == "rt")
                        return "rt";
                    DateTime dt;
                    // Parses with the current culture, so the same text can be read as different
                    // days on differently configured machines. A successful date reading takes
                    // precedence over the numeric reading below.
                    if (DateTime.TryParse(s, out dt))
                        return dt.ToString("dd/MM/yy HH:mm:ss");
                    double d;
                    // Reached only for text that did not parse as a date, such as a serial number
                    // typed as text. Numeric text below the threshold is sent as the original
                    // string.
                    if (Double.TryParse(s, out d) && d >= OADate01011970)
                    {
                        dt = DateTime.FromOADate(d);
                        return dt.ToString("dd/MM/yy HH:mm:ss");
                    }
                }
                // Anything unmatched, including other types such as booleans, is returned as the
                // same object.
                return o;
            }
            /// <summary>
            /// True only when both strings are non-empty. The history functions use it to decide
            /// whether the caller supplied a cycle argument.
            /// </summary>
            private static bool IsCycleParam(string sdate, string field)
            {
                return !String.IsNullOrEmpty(sdate) && !String.IsNullOrEmpty(field);
            }
            public static object ACEHISTRATE(object itemId, [Optional] string sdate) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "AceHistRate", itemId, FixDateTimeToString(sdate)));
            }
            public static object ACEHIST(object itemId, string cycle, [Optional] string sdate, [Optional] string field)
            {
                // Example: ACEHIST(id, D, F) has no fourth argument, so field is empty, the test
                // fails and the values shift. Cycle becomes empty, sdate becomes D and field
                // becomes F. A full call ACEHIST(id, C, D, F) is left as it is. A call with a
                // cycle and a date but no field is shifted too, which turns the cycle into the
                // date and the date into the field.
                if (!IsCycleParam(sdate, field))
                {
                    field = sdate;
                    sdate = cycle;
                    cycle = String.Empty;
                }
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "AceHist", itemId, cycle, FixDateTimeToString(sdate), field));
            }
            public static object ACEHISTDAYS(object itemId, [Optional] string cycle, [Optional] string sdate, [Optional] string field)
            {
                // Same shift as ACEHIST, but here cycle is optional too. A call with only itemId
                // ends with cycle empty, field null and the date sent as an empty string.
                if (!IsCycleParam(sdate, field))
                {
                    field = sdate;
                    sdate = cycle;
                    cycle = String.Empty;
                }
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACEHISTDAYS", itemId, cycle, FixDateTimeToString(sdate), field));
            }
            public static object ACEHISTDATE(object itemId, [Optional] string cycle, [Optional] string sdate, [Optional] string field)
            {
                // Shares the ACEHIST argument shift before sending the ACEHISTDATE key.
                if (!IsCycleParam(sdate, field))
                {
                    field = sdate;
                    sdate = cycle;
                    cycle = String.Empty;
                }
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACEHISTDATE", itemId, cycle, FixDateTimeToString(sdate), field));
            }
            public static object ACEHISTSTAT(object itemId, string cycle, string field, string func, [Optional] string date1, [Optional] string date2)
            {
                // As in ACEHIST: unless the last date and a field are given, the call is taken to
                // have left out cycle. A call with a cycle and one date or none is shifted too.
                if (!IsCycleParam(date2, field))
                {
                    // Trace: ACEHISTSTAT(id, F, G, D1, D2) without a cycle arrives as cycle=F,
                    // field=G, func=D1, date1=D2 and date2 missing. The shift restores field=F,
                    // func=G, date1=D1 and date2=D2, and empties cycle. Both dates then go through
                    // FixDateTimeToString, so a null date is sent as an empty string.
                    date2 = date1; date1 = func; func = field; field = cycle; cycle = String.Empty;
                }
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACEHISTSTAT", itemId, cycle, field, func, FixDateTimeToString(date1), FixDateTimeToString(date2)));
            }
            /// <summary>
            /// Only sdate is normalised; formula is sent untouched.
            /// </summary>
            public static object ACEHISTSTUDY(object itemId, string formula, [Optional] string sdate) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACEHISTSTUDY", itemId, formula, FixDateTimeToString(sdate)));
            }
            /// <summary>
            /// The indicator functions come in pairs. The W form sends itemId, its period
            /// parameters and an optional start date, and the WX form inserts dataKind right after
            /// itemId. In each case the server key is the method name.
            /// </summary>
            public static object WMACD(object itemId, string p1, string p2, string p3, [Optional] string sdate)
            {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "WMACD", itemId, p1, p2, p3, FixDateTimeToString(sdate)));
            }
            public static object WXMACD(object itemId, string dataKind, string p1, string p2, string p3, [Optional] string sdate) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "WXMACD", itemId, dataKind, p1, p2, p3, FixDateTimeToString(sdate)));
            }
            public static object WMA(object itemId, string p1, [Optional] string sdate) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "WMA", itemId, p1, FixDateTimeToString(sdate)));
            }
            public static object WXMA(object itemId, string dataKind, string p1, [Optional] string sdate) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "WXMA", itemId, dataKind, p1, FixDateTimeToString(sdate)));
            }
            public static object WRSI(object itemId, string p1, [Optional] string sdate) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "WRSI", itemId, p1, FixDateTimeToString(sdate)));
            }
            public static object WXRSI(object itemId, string dataKind, string p1, [Optional] string sdate) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "WXRSI", itemId, dataKind, p1, FixDateTimeToString(sdate)));
            }
            public static object WEMA(object itemId, string p1, [Optional] string sdate) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "WEMA", itemId, p1, FixDateTimeToString(sdate)));
            }
            public static object WXEMA(object itemId, string dataKind, string p1, [Optional] string sdate) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "WXEMA", itemId, dataKind, p1, FixDateTimeToString(sdate)));
            }
            public static object WOBV(object itemId, string p1, [Optional] string sdate) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "WOBV", itemId, p1, FixDateTimeToString(sdate)));
            }
            public static object WXOBV(object itemId, string dataKind, string p1, [Optional] string sdate) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "WXOBV", itemId, dataKind, p1, FixDateTimeToString(sdate)));
            }
            public static object WBOLU(object itemId, string p1, string p2, [Optional] string sdate) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "WBOLU", itemId, p1, p2, FixDateTimeToString(sdate)));
            }
            public static object WXBOLU(object itemId, string dataKind, string p1, string p2, [Optional] string sdate) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "WXBOLU", itemId, dataKind, p1, p2, FixDateTimeToString(sdate)));
            }
            public static object WBOLL(object itemId, string p1, string p2, [Optional] string sdate) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "WBOLL", itemId, p1, p2, FixDateTimeToString(sdate)));
            }
            public static object WXBOLL(object itemId, string dataKind, string p1, string p2, [Optional] string sdate) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "WXBOLL", itemId, dataKind, p1, p2, FixDateTimeToString(sdate)));
            }
            /// <summary>
            /// All seven optional trailing arguments are forwarded by position, so the server
            /// always receives ten values after the key, omitted ones included.
            /// </summary>
            public static object ACEBUTTON(string caption, string kind, string fileName, [Optional] object arg1, [Optional] object arg2, [Optional] object arg3, [Optional] object arg4, [Optional] object arg5, [Optional] object arg6, [Optional] object arg7) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACEBUTTON", caption, kind, fileName, arg1, arg2, arg3, arg4, arg5, arg6, arg7));
            }
            /// <summary>
            /// The key sent is ACECORE, not the method's mixed-case spelling.
            /// </summary>
            public static object AceCore([Optional] object cmd1, [Optional] object cmd2, [Optional] object cmd3, [Optional] object cmd4, [Optional] object cmd5) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACECORE", cmd1, cmd2, cmd3, cmd4, cmd5));
            }
            public static object AceXLL([Optional] object cmd1) {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACEXLL", cmd1));
            }
            public static object DOFIORDER(object op, object amount, object asset, object rate, [Optional] object instructions)
            {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "DOFIORDER", op, amount, asset, rate, instructions));
            }
            /// <summary>
            /// Sends the key alone, with no further topics.
            /// </summary>
            public static object DOFIRUNTIME()
            {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "DOFIRUNTIME"));
            }
            public static object DOFIORDERSTATUS(object account, object source, object field)
            {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "DOFIORDERSTATUS", account, source, field));
            }
            public static object ACESTYLE(object value, object stance, [Optional] object relVal, [Optional] object pct)
            {
                return Check(Module.CallWorksheetFunction(ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "ACESTYLE", value, stance, relVal, pct));
            }

            /// <summary>
            /// Splits the string and invoke class function
            /// </summary>
            private static object[] GetParameters(string funcName, string longStr, params object[] otherArgs)
            {
                // Excel limits string arguments to 255 characters. Capping each piece at 254
                // leaves room for the '&' appended to every piece except the last.
                int maxLen = 254; // each part gets a concatenation char, so max length = 254+1 = 255
                // One piece for each started 254 characters. Lengths 0 to 254 give one piece. A
                // length of 600 gives 599/254 + 1 = 3 pieces: 254 characters plus '&', another 254
                // plus '&', then the last 92.
                int maxparts = ((longStr.Length - 1) / maxLen) + 1;  // max 254 chars and one char for concatenation
                // Four fixed leading entries come first: the prog id, an empty server name, the
                // topic group and funcName.
                int startParam = 4;
                // Example: a 600-character string with two other arguments gives 4 + 3 + 2 = 9
                // entries. The pieces sit at indexes 4 to 6 and the other arguments at 7 and 8.
                object[] OStrp = new object[startParam + maxparts + otherArgs.Length];
                OStrp[0] = "Solvelin.AceRTDServer";
                OStrp[1] = string.Empty;
                OStrp[2] = "AceFunction";
                OStrp[3] = funcName;
                // A string that fits, including an empty one, goes in unchanged with no trailing
                // '&'.
                if (maxparts == 1)
                    OStrp[startParam] = longStr;
                else
                {
                    int curpos = 0;
                    // let's split the string
                    for (int i = 0; i < (maxparts); i++)
                    {
                        if (i == (maxparts - 1))
                        { //last part
                            // The last piece takes the remainder, which is 1 to 254 characters,
                            // and gets no '&'.
                            OStrp[startParam + i] = longStr.Substring(curpos);
                        }
                        else
                        { //regular part
                            OStrp[startParam + i] = longStr.Substring(curpos, maxLen) + '&';
                        }
                        // Advances by the piece length rather than the 255 characters written,
                        // because the '&' is added and not taken from the source.
                        curpos += maxLen;
                    }
                }
                // The other arguments follow the last piece in their original order, so their
                // index depends on how many pieces the string produced.
                otherArgs.CopyTo(OStrp, startParam + maxparts);
                return OStrp;
            }

            /// <summary>
            /// Turns the server's error text into a real Excel error value, so formulas such as
            /// ISERROR see an error rather than a string. Both the short forms (#NA, #DIV0) and the
            /// spellings Excel displays (#N/A, #DIV/0!) are accepted. Any other text, even text
            /// starting with '#', and any non-string value are returned unchanged.
            /// </summary>
            private static object Check(object val) {
                // The length test keeps an empty string from being indexed, and only a leading '#'
                // leads on to the exact-match lookup.
                if (val is string && ((string)val).Length>0 && ((string)val)[0] == '#') {
                    switch((string)val) {
                        case "#NA":
                        case "#N/A":
                            return AddinExpress.MSO.ADXExcelError.xlErrorNA;
                        case "#DIV0":
                        case "#DIV/0!":
                            return AddinExpress.MSO.ADXExcelError.xlErrorDiv0;
                        case "#NULL":
                        case "#NULL!":
                            return AddinExpress.MSO.ADXExcelError.xlErrorNull;
                        case "#VALUE":
                        case "#VALUE!":
                            return AddinExpress.MSO.ADXExcelError.xlErrorValue;
                        case "#REF":
                        case "#REF!":
                            return AddinExpress.MSO.ADXExcelError.xlErrorRef;
                        case "#NAME":
                        case "#NAME?":
                            return AddinExpress.MSO.ADXExcelError.xlErrorName;
                        case "#NUM":
                        case "#NUM!":
                            return AddinExpress.MSO.ADXExcelError.xlErrorNum;
                    }
                }
                return val; 
            }
        }
        #endregion xll container

    }
}
