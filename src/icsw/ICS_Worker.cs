/*
 * Loads a native script engine at runtime and drives it from a window, exposing the engine's
 * progress as bindable properties. Each public operation follows the same order: Init loads the
 * library and binds every export to a delegate field, the operation registers managed callbacks
 * and works with the engine, and Terminate unloads the library again. Callbacks and managed code
 * exchange arguments through the engine's value stack: the engine pushes values, a callback pops
 * them, and values are pushed back before an engine method is called. Run chains scripts by
 * writing the engine's follow-up list to a temporary options file and reading it back into the
 * next freshly loaded engine.
 */
namespace icsw;

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// functionality to load a <em>ics</em> script file and process it
/// </summary>
public class ICS_Worker: INotifyPropertyChanged {
	/// <summary>
	/// Native calls report success as a uint, either returned or written to an ok argument, and the
	/// code compares that value against these two constants.
	/// </summary>
	private const uint ICS_TRUE = 1;
	private const uint ICS_FALSE = 0;

#region DLL-function-calls
	/// <summary>
	/// DelegateBuilder finds the export by the delegate type's name with the "_delegate" suffix
	/// removed, so renaming one of these delegate types changes which native function gets bound.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void CLASS_CREATE_METHOD_C_delegate(string _class, string _method, voidFunction method, int i, int j, char k, string l, ref uint ok);
	/// <summary>
	/// Every delegate field stays null until Init binds it, and it is only usable while the library
	/// is loaded.
	/// </summary>
	private CLASS_CREATE_METHOD_C_delegate CLASS_CREATE_METHOD_C;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void CLASS_GET_METHOD_C_delegate(string _class, string _method, ref voidFunction method, ref uint ok);
	private CLASS_GET_METHOD_C_delegate CLASS_GET_METHOD_C;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void ICSPROC_INIT_delegate();
	private static ICSPROC_INIT_delegate ICSPROC_INIT;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate short ICSPROC_COMPILE_delegate();
	private ICSPROC_COMPILE_delegate ICSPROC_COMPILE;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate short ICSPROC_RUN_delegate();
	private ICSPROC_RUN_delegate ICSPROC_RUN;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void ICSPROC_SET_MAIN_WINDOW_delegate(int handle);
	private ICSPROC_SET_MAIN_WINDOW_delegate ICSPROC_SET_MAIN_WINDOW;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void ICSPROC_TERMINATE_delegate();
	private ICSPROC_TERMINATE_delegate ICSPROC_TERMINATE;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void ICSPROC_CANCEL_delegate();
	private ICSPROC_CANCEL_delegate ICSPROC_CANCEL;
	
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void ICSLIB_UNLOAD_delegate();
	private ICSLIB_UNLOAD_delegate ICSLIB_UNLOAD;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate uint LICENSE_check_delegate();
	private LICENSE_check_delegate LICENSE_check;


	/// <summary>
	/// argc and argv come from the process command line, and Init passes null for envp.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void OPTION_LOAD_OPTIONS_delegate(int argc, string[] argv, string[] envp);
	private OPTION_LOAD_OPTIONS_delegate OPTION_LOAD_OPTIONS;

	/// <summary>
	/// The StringBuilder is marshaled as a writable character buffer sized to its capacity, so
	/// callers pick the maximum length with the capacity they allocate (255, 512 or 1024 in this
	/// class).
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate uint OPTION_GETOPT_C_delegate(string name, StringBuilder value);
	private OPTION_GETOPT_C_delegate OPTION_GETOPT_C;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate uint OPTION_GET_TEMP_DIR_C_delegate(StringBuilder value);
	private OPTION_GET_TEMP_DIR_C_delegate OPTION_GET_TEMP_DIR_C;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate uint OPTION_SETOPT_C_delegate(string name, string value);
	private OPTION_SETOPT_C_delegate OPTION_SETOPT_C;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate uint OPTION_SETOPT_OBJ_delegate(STRNG_STRING name, nint value);
	private OPTION_SETOPT_OBJ_delegate OPTION_SETOPT_OBJ;


	/// <summary>
	/// These functions work on the engine's value stack. Callbacks pop their arguments with them
	/// and push values before calling an engine method.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void ICSCPU_POPI_delegate(ref int value);
	private ICSCPU_POPI_delegate ICSCPU_POPI;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void ICSCPU_PUSHI_delegate(int value);
	private ICSCPU_PUSHI_delegate ICSCPU_PUSHI;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void ICSCPU_POPS_C_delegate(StringBuilder value);
	private ICSCPU_POPS_C_delegate ICSCPU_POPS_C;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void ICSCPU_POP_OBJ_delegate(ref nint value);
	private ICSCPU_POP_OBJ_delegate ICSCPU_POP_OBJ;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void ICSCPU_PUSH_OBJ_delegate(nint value);
	private ICSCPU_PUSH_OBJ_delegate ICSCPU_PUSH_OBJ;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void ICSCPU_PUSHS_delegate(STRNG_STRING value);
	private ICSCPU_PUSHS_delegate ICSCPU_PUSHS;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void ICSCPU_POPB_delegate(ref uint value);
	private ICSCPU_POPB_delegate ICSCPU_POPB;

	/// <summary>
	/// DO_METHOD calls a method reference that was fetched with CLASS_GET_METHOD_C, while
	/// DO_METHOD_BY_NAME_C looks the method up by its class and method name.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void ICSCPU_DO_METHOD_delegate(voidFunction class_method);
	private ICSCPU_DO_METHOD_delegate ICSCPU_DO_METHOD;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void ICSCPU_DO_METHOD_BY_NAME_C_delegate(string _class, string _method);
	private ICSCPU_DO_METHOD_BY_NAME_C_delegate ICSCPU_DO_METHOD_BY_NAME_C;


	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void MESSAGE_GET_LOG_delegate(StringBuilder log_file);
	private MESSAGE_GET_LOG_delegate MESSAGE_GET_LOG;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void MESSAGE_DISPLAY_ERROR1_C_delegate(string message);
	private MESSAGE_DISPLAY_ERROR1_C_delegate MESSAGE_DISPLAY_ERROR1_C;

	/// <summary>
	/// The text file functions fill txtRef with a handle and report success in ok. Every handle
	/// opened here is later passed to TEXTFILE_CLOSE.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void TEXTFILE_CREATE_delegate(ref nint txtRef, STRNG_STRING filename, ref uint ok);
	private TEXTFILE_CREATE_delegate TEXTFILE_CREATE;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void TEXTFILE_OPEN_delegate(ref nint txtRef, STRNG_STRING filename, ref uint ok);
	private TEXTFILE_OPEN_delegate TEXTFILE_OPEN;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void TEXTFILE_READ_OBJECT_delegate(ref nint txtRef, ref nint txtObject, ref uint ok);
	private TEXTFILE_READ_OBJECT_delegate TEXTFILE_READ_OBJECT;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void TEXTFILE_CLOSE_delegate(ref nint txtRef);
	private TEXTFILE_CLOSE_delegate TEXTFILE_CLOSE;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void TEXTFILE_REMOVE_delegate(STRNG_STRING filename, ref uint ok);
	private TEXTFILE_REMOVE_delegate TEXTFILE_REMOVE;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void TEXTFILE_WRITE_OBJECT_delegate(ref nint txtRef, nint obj);
	private TEXTFILE_WRITE_OBJECT_delegate TEXTFILE_WRITE_OBJECT;


	/// <summary>
	/// This struct is passed by value and by ref to native code, so its fields must keep this order
	/// and these types. Instances are set up with STRNG_CREATE and released with STRNG_REMOVE, and
	/// the methods below always pair these two calls.
	/// </summary>
	public struct STRNG_STRING {
		public uint AL;
		public uint LGTH;
		public nint ST;
	}

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void STRNG_CREATE_delegate(ref STRNG_STRING reference);
	private STRNG_CREATE_delegate STRNG_CREATE;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void STRNG_FILL_C_delegate(string value, ref STRNG_STRING reference);
	private STRNG_FILL_C_delegate STRNG_FILL_C;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void STRNG_REMOVE_delegate(ref STRNG_STRING reference);
	private STRNG_REMOVE_delegate STRNG_REMOVE;


	/// <summary>
	/// Object variables are set up with OBJ_init_objectvar before native code fills them and are
	/// released with OBJ_remove_object.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void OBJ_init_objectvar_delegate(ref nint obj);
	private OBJ_init_objectvar_delegate OBJ_init_objectvar;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void OBJ_remove_object_delegate(ref nint obj);
	private OBJ_remove_object_delegate OBJ_remove_object;


	/// <summary>
	/// Lists and maps are read cursor-style: reset the read position, then read the next element
	/// until ok comes back as ICS_FALSE.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void BTYP_create_map_delegate(ref nint obj, IntPtr map);
	private BTYP_create_map_delegate BTYP_create_map;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void BTYP_read_map_delegate(nint obj, ref nint map);
	private BTYP_read_map_delegate BTYP_read_map;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void BTYP_reset_read_list_delegate(nint obj);
	private BTYP_reset_read_list_delegate BTYP_reset_read_list;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void BTYP_read_next_listobj_ref_delegate(nint list, ref nint obj, ref uint ok);
	private BTYP_read_next_listobj_ref_delegate BTYP_read_next_listobj_ref;


	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void MAP_RESET_READ_delegate(ref nint map);
	private MAP_RESET_READ_delegate MAP_RESET_READ;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void MAP_READ_OBJECT_delegate(ref nint map, ref STRNG_STRING name, ref nint obj, ref uint ok);
	private MAP_READ_OBJECT_delegate MAP_READ_OBJECT;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void MAP_GET_MAP_BY_NAME_C_delegate(ref nint map, string name, ref uint ok);
	private MAP_GET_MAP_BY_NAME_C_delegate MAP_GET_MAP_BY_NAME_C;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void MAP_CREATE_NONAME_delegate(ref nint map);
	private MAP_CREATE_NONAME_delegate MAP_CREATE_NONAME;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void MAP_REMOVE_delegate(ref nint map);
	private MAP_REMOVE_delegate MAP_REMOVE;
#endregion

	/// <summary>
	/// Handle returned by LoadLibrary. It is zero when loading failed.
	/// </summary>
	private nint icsLibrary;
	/// <summary>
	/// Directory computed by the constructor and handed to SetDllDirectory before every load.
	/// </summary>
	private string icsLibraryPath;

	[DllImport("kernel32", SetLastError = true)]
	public static extern nint LoadLibrary(string lib);

	/// <summary>
	/// Retrieves the address of an exported function or variable from the specified dynamic-link library (DLL). 
	/// </summary>
	[DllImport("kernel32", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Ansi)]
	public static extern nint GetProcAddress(nint hModule, string procName);

	/// <summary>
	/// Frees the loaded dynamic-link library (DLL) module and, if necessary, decrements its reference count.
	/// </summary>
	[DllImport("kernel32", SetLastError = true)]
	public static extern bool FreeLibrary(nint hModule);

	/// <summary>
	/// Adds icsLibraryPath to the DLL search path, so that LoadLibrary("ics") in Init resolves the
	/// library from that directory.
	/// </summary>
	[DllImport("kernel32", CharSet = CharSet.Auto)]
	private static extern void SetDllDirectory(string lpPathName);

	/// <summary>
	/// builds a delegate method from a DLL-function-pointer
	/// <br></br>
	/// <em>https://stackoverflow.com/questions/14477132/adapting-code-getting-funcintptr-retint-when-the-same-dll-is-loaded-more-than-on/14480636#14480636</em>
	/// </summary>
	/// <param name="loadedDLL">the pointer returned by <em>LoadLibrary</em></param>
	/// <param name="delegateName">optional string with DLL-function name, if missing the name is taken from <em>delegate</em></param>
	/// <typeparam name="T">the given delegate with DLL-function signature</typeparam>
	/// <returns>the delegate</returns>
	public static T DelegateBuilder<T>(nint loadedDLL, string delegateName = null) where T : Delegate {
		// For example, ICSPROC_RUN_delegate prints as "icsw.ICS_Worker+ICSPROC_RUN_delegate".
		// Taking the part after '+' gives "ICSPROC_RUN_delegate", and removing the suffix leaves
		// the export name "ICSPROC_RUN".
		string functionName = delegateName ?? typeof(T).ToString().Split('+').Last().Replace("_delegate", "");
		nint ptr = GetProcAddress(loadedDLL, functionName);
		// A missing export throws instead of returning null, so a library that lacks any bound
		// function stops Init at that binding.
		if (ptr == IntPtr.Zero) throw new System.EntryPointNotFoundException(String.Format("Not found function <{0}> in dll ", functionName));
		Delegate d = Marshal.GetDelegateForFunctionPointer(ptr, typeof(T));
		return d as T;
	}

	/// <summary>
	/// Static backing field, so the value Startup reads is shared by all instances.
	/// </summary>
	private static string temp_dir;
	private string Temp_dir {
		get => temp_dir;
		set => temp_dir = value;
	}

	/// <summary>
	/// name of logfile
	/// </summary>
	public static string log_file;

	/// <summary>
	/// name of directory with user ics scripts and options
	/// <para></para>
	/// is set by <em>Startup</em>
	/// </summary>
	public static string user_dir;

	/// <summary>
	/// Keeps "not_set" until Startup reads the system_dir option.
	/// </summary>
	public static string system_dir = "not_set";

	/// <summary>
	/// path of root of all meltalia directories
	/// <para></para>
	/// is set by <em>Startup</em>
	/// </summary>
	 private static string root_dir;

	/// <summary>
	/// path to editor for editing ics scripts
	/// </summary>
	public static string ics_editor = "notepad.exe";

	/// <summary>
	/// Set by Startup from the result of LICENSE_check. While it is false, Compile and DoRun call
	/// LICENSE_check again.
	/// </summary>
	private static bool ics_license_check_done;

#region windows-bindable
	/// <summary>
	/// Each property setter stores its value and raises PropertyChanged, with the property name
	/// supplied by CallerMemberName.
	/// </summary>
	private string script = "";
	public string Script {
		get { return script; }
		set {
			script = value;
			OnPropertyChanged();
		}
	}

	private string license1 = "";
	public string License1 {
		get { return license1; }
		set {
			license1 = value;
			OnPropertyChanged();
		}
	}

	private string license2 = "";
	public string License2 {
		get { return license2; }
		set {
			license2 = value;
			OnPropertyChanged();
		}
	}

	private string status = "";
	public string Status {
		get { return status; }
		set {
			status = value;
			OnPropertyChanged();
		}
	}

	private int inputCount = 0;
	/// <summary>
	/// Assigning null stores 0, so the getter never returns null.
	/// </summary>
	public int? InputCount {
		get { return inputCount; }
		set {
			inputCount = value ?? 0; 
			OnPropertyChanged();
		}
	}

	private int outputCount = 0;
	public int? OutputCount {
		get { return outputCount; }
		set {
			outputCount = value ?? 0; 
			OnPropertyChanged();
		}
	}

	private int errorCount = 0;
	public int? ErrorCount {
		get { return errorCount; }
		set {
			errorCount = value ?? 0; 
			OnPropertyChanged();
		}
	}

	private bool scriptSelectEnabled = false;
	public bool ScriptSelectEnabled {
		get { return scriptSelectEnabled; }
		set {
			scriptSelectEnabled = value;
			OnPropertyChanged();
		}
	}

	private bool showScriptEnabled = false;
	public bool ShowScriptEnabled {
		get { return showScriptEnabled; }
		set {
			showScriptEnabled = value;
			OnPropertyChanged();
		}
	}

	private bool runEnabled = false;
	public bool RunEnabled {
		get { return runEnabled; }
		set {
			runEnabled = value;
			OnPropertyChanged();
		}
	}

	private bool showLogEnabled = false;
	public bool ShowLogEnabled {
		get { return showLogEnabled; }
		set {
			showLogEnabled = value;
			OnPropertyChanged();
		}
	}

	private bool cancelEnabled = false;
	public bool CancelEnabled {
		get { return cancelEnabled; }
		set {
			cancelEnabled = value;
			OnPropertyChanged();
		}
	}

	public event PropertyChangedEventHandler PropertyChanged;
	/// <summary>
	/// notifier des geänderten Properties
	/// https://stackoverflow.com/questions/1315621/implementing-inotifypropertychanged-does-a-better-way-exist
	/// </summary>
	/// <param name="propertyName"></param>
	protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) {
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}
#endregion

	/// <summary>
	/// callback for display licence
	/// </summary>
	public void display_license() {
		// Compile registers this callback with two arguments. The first string popped goes to
		// License2 and the second to License1.
		StringBuilder str = new StringBuilder(512);
		ICSCPU_POPS_C(str);
		License2 = str.ToString();
		// Clearing resets the builder's length before it is reused as the buffer for the second
		// string.
		str.Clear();
		ICSCPU_POPS_C(str);
		License1 = str.ToString();
	}

	public delegate void voidFunction();
	/// <summary>
	/// These fields hold the managed delegates that are handed to native code. Keeping them as
	/// fields keeps them referenced for the worker's lifetime, so the garbage collector cannot
	/// collect them while native code still holds their pointers.
	/// </summary>
	private voidFunction displayLicense;
	private voidFunction displayError;
	private voidFunction displayStatus;

	private voidFunction countInputObject;
	private voidFunction countOutputObject;
	private voidFunction setInputCount;
	private voidFunction setOutputCount;
	private voidFunction setErrorCount;

	/// <summary>
	/// These hold engine method references fetched with CLASS_GET_METHOD_C in Compile, Run and
	/// DoRun. The callbacks call each one only when it is non-null.
	/// </summary>
	private voidFunction ics_message_display;
	private	voidFunction ics_incr_input_count;
	private	voidFunction ics_incr_output_count;
	private	voidFunction ics_set_input_count_icsw;
	private	voidFunction ics_set_output_count_icsw;
	private	voidFunction ics_set_error_count_icsw;

	/// <summary>
	/// callback to display error handling
	/// </summary>
	public void display_error() {
		// Every error reported during compile or run increments ErrorCount, which is why
		// Ics_compile can check it afterwards. The call is then forwarded to the engine's
		// MESSAGE.DISPLAY method.
		ErrorCount = ErrorCount + 1;
		if (ics_message_display != null) {
			ICSCPU_DO_METHOD(ics_message_display);
		}
	}

	/// <summary>
	/// callback for display status
	/// </summary>
	public void display_status() {
		// Registered as MESSAGE.STATUS with one argument, so it pops exactly one string.
		StringBuilder str = new StringBuilder(512);
		ICSCPU_POPS_C(str);
		Status = str.ToString();
	}

	/// <summary>
	/// inputCount > incr 
	/// </summary>
	public void count_input_object() {
		// The backing field is incremented on every call, but the property is notified only on
		// multiples of ten. For example, calls 1 to 9 stay silent and call 10 updates the window.
		// DoRun publishes the exact final count when the run ends.
		inputCount++;
		if (ics_incr_input_count != null) {
			ICSCPU_DO_METHOD(ics_incr_input_count);
		}
		if (inputCount % 10 == 0) {
			InputCount = inputCount;
		}
	}

	/// <summary>
	/// inputCount = value
	/// </summary>
	public void set_input_count() {
		// Pops the value, shows it, and pushes the same value back, so the engine's
		// SET_INPUT_COUNT_ICSW receives it as its argument.
		int value = 0;
		ICSCPU_POPI(ref value);
		InputCount = value;
		if (ics_set_input_count_icsw != null) {
			ICSCPU_PUSHI(value);
			ICSCPU_DO_METHOD(ics_set_input_count_icsw);
		}
	}

	public void count_output_object() {
		// Works the same way as count_input_object: the window is updated only at every tenth
		// output object.
		outputCount++;
		if (ics_incr_output_count != null) {
			ICSCPU_DO_METHOD(ics_incr_output_count);
		}
		if (outputCount % 10 == 0) {
			OutputCount = outputCount;
		}
	}

	/// <summary>
	/// Works the same way as set_input_count, but forwards to SET_OUTPUT_COUNT_ICSW.
	/// </summary>
	public void set_output_count() {
		int value = 0;
		ICSCPU_POPI(ref value);
		OutputCount = value;
		if (ics_set_output_count_icsw != null) {
			ICSCPU_PUSHI(value);
			ICSCPU_DO_METHOD(ics_set_output_count_icsw);
		}
	}
	/// <summary>
	/// Works the same way as set_input_count, but forwards to SET_ERROR_COUNT_ICSW.
	/// </summary>
	public void set_error_count() {
		int value = 0;
		ICSCPU_POPI(ref value);
		ErrorCount = value;
		if (ics_set_error_count_icsw != null) {
			ICSCPU_PUSHI(value);
			ICSCPU_DO_METHOD(ics_set_error_count_icsw);
		}
	}


	/// <summary>
	/// Compilation counts as successful only when ICSPROC_COMPILE returns 0 and no error callback
	/// fired during it.
	/// </summary>
	private bool Ics_compile() {
		short ret = ICSPROC_COMPILE();
		if (ret == 0 && ErrorCount == 0) 
			return true; 
		else 
			return false;
	}

	/// <summary>
	/// runs the compiled script; false when the run was aborted
	/// </summary>
	private async Task<bool> DoRun() {

		// Clears the counters and disables every control except Cancel for as long as the run
		// lasts.
		Status = "";
		InputCount = 0;
		OutputCount = 0;
		ErrorCount = 0;

		ScriptSelectEnabled = false;
		ShowScriptEnabled = false;
		RunEnabled = false;
		ShowLogEnabled = false;
		CancelEnabled = true;

		// The ok results of these lookups and registrations are not checked. The argument counts
		// passed to CLASS_CREATE_METHOD_C match how many values each callback pops: one for STATUS
		// and the SET_* methods, none for the COUNT_* methods.
		uint ok = 0;
		CLASS_GET_METHOD_C("ICS", "INCR_INPUT_COUNT", ref ics_incr_input_count, ref ok);
		CLASS_GET_METHOD_C("ICS", "INCR_OUTPUT_COUNT", ref ics_incr_output_count, ref ok);
		CLASS_GET_METHOD_C("ICS", "SET_INPUT_COUNT_ICSW", ref ics_set_input_count_icsw, ref ok);
		CLASS_GET_METHOD_C("ICS", "SET_OUTPUT_COUNT_ICSW", ref ics_set_output_count_icsw, ref ok);
		CLASS_GET_METHOD_C("ICS", "SET_ERROR_COUNT_ICSW", ref ics_set_error_count_icsw, ref ok);
		CLASS_CREATE_METHOD_C("MESSAGE", "STATUS", displayStatus, 1, 0, 'P', "", ref ok);
		CLASS_CREATE_METHOD_C("ICS", "COUNT_INPUT_OBJECT", countInputObject, 0, 0, 'P', "", ref ok);
		CLASS_CREATE_METHOD_C("ICS", "COUNT_OUTPUT_OBJECT", countOutputObject, 0, 0, 'P', "", ref ok);
		CLASS_CREATE_METHOD_C("ICS", "SET_INPUT_COUNT", setInputCount, 1, 0, 'P', "", ref ok);
		CLASS_CREATE_METHOD_C("ICS", "SET_OUTPUT_COUNT", setOutputCount, 1, 0, 'P', "", ref ok);
		CLASS_CREATE_METHOD_C("ICS", "SET_ERROR_COUNT", setErrorCount, 1, 0, 'P', "", ref ok);

		// The main window handle is passed to the engine as a 32-bit integer.
		ICSPROC_SET_MAIN_WINDOW(Process.GetCurrentProcess().MainWindowHandle.ToInt32());

		if (!ics_license_check_done)
			LICENSE_check();

		// this is somewhat ugly, but tasks and threadsafety need the STA apartement 
		// and inside tasks this cannot be set, so we needed a surrounding thread  :-(
		// https://stackoverflow.com/questions/13693048/c-sharp-invoke-or-begininvoke-cannot-be-called-on-a-control-until-the-window-ha
		short state = await Task.Run(() => {
			// The state starts at -1 and is overwritten by ICSPROC_RUN on the STA thread. Join
			// blocks only the pool thread, so the UI thread stays free while the await is pending.
			short state = -1;
			Thread thread = new(() => {
				state = ICSPROC_RUN();
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			thread.Join();
			return state;
		});

		// The engine's MESSAGE.GET_LOG method pushes the log file path, which is then popped into
		// log_file.
		ICSCPU_DO_METHOD_BY_NAME_C("MESSAGE", "GET_LOG");
		StringBuilder sb = new(255);
		ICSCPU_POPS_C(sb);
		log_file = sb.ToString();

		// Publishes the exact totals, because the counting callbacks only notify at every tenth
		// object.
		InputCount = inputCount;
		OutputCount = outputCount;
		ErrorCount = errorCount;

		ScriptSelectEnabled = true;
		ShowScriptEnabled = true;
		RunEnabled = true;
		ShowLogEnabled = true;
		CancelEnabled = false;

		// The code treats a run state of 3 as an aborted run. In that case it returns false, which
		// makes Run stop the script chain.
		if (state == 3) {
			Status = "script aborted";
			MESSAGE_DISPLAY_ERROR1_C("script aborted");
		}
		else if (ErrorCount > 0)
			Status = "completed with errors, see logfile for details";
		else {
			Status = "completed successfully";
		}
		return state != 3;
	}

	/// <summary>
	/// Asks the engine for its follow-up script list. If a list exists, the first element's map is
	/// applied as options and the whole chain is saved to a fresh temporary options file. The
	/// method returns true when a file was written and false when there was no list or it was
	/// empty.
	/// </summary>
	private bool next_script_write() {
		uint ok = 0;
		nint textRef = 0;

		STRNG_STRING filename = new();
		STRNG_STRING tmp = new();
		nint nextScriptList = 0;
		nint obj = 0;
		nint map = 0;

		StringBuilder str = new(1024);

		STRNG_CREATE(ref filename);
		STRNG_CREATE(ref tmp);

		OBJ_init_objectvar(ref nextScriptList);
		OBJ_init_objectvar(ref obj);

		ICSCPU_DO_METHOD_BY_NAME_C("ICS", "GET_NEXT_SCRIPT_LIST");
		// The engine pushes a boolean result, and the list object is popped only when that result
		// is true.
		ICSCPU_POPB(ref ok);
		if (ok == ICS_TRUE) {
			ICSCPU_POP_OBJ(ref nextScriptList);
			BTYP_reset_read_list(nextScriptList);
			BTYP_read_next_listobj_ref(nextScriptList, ref obj, ref ok);
		}
		// ok is false when no list was returned or the list had no first element. Everything
		// created above is released and Run's loop ends.
		if (ok == ICS_FALSE) {
			STRNG_REMOVE(ref filename);
			STRNG_REMOVE(ref tmp);
			OBJ_remove_object(ref nextScriptList);
			OBJ_remove_object(ref obj);
			return false;
		}

		// The first list element is a map, and each of its name/object pairs is set as an engine
		// option.
		BTYP_read_map(obj, ref map);
		MAP_RESET_READ(ref map);
		while (true) {
			MAP_READ_OBJECT(ref map, ref tmp, ref obj, ref ok);
			if (ok == ICS_FALSE)
				break;
			OPTION_SETOPT_OBJ(tmp, obj);
		}
		OPTION_GET_TEMP_DIR_C(str);
		int file_nr = 0;
		// Probes nextscript1.opt, nextscript2.opt and so on until one fails to open. For example,
		// if files 1 and 2 exist, opening 3 fails, the loop exits with file_nr 3 and
		// nextscript3.opt is used. If all of 1 to 100 open, file_nr ends at 100.
		while (file_nr < 100) {
			file_nr++;
			// Setting Script during the probe raises PropertyChanged for each candidate name. When
			// this method returns true, Script holds the path of the file that was written.
			this.Script = str + @"\" + "nextscript" + file_nr.ToString() + ".opt";
			STRNG_FILL_C(this.Script, ref filename);
			TEXTFILE_OPEN(ref textRef, filename, ref ok);
			if (ok == ICS_FALSE)
				break;
			TEXTFILE_CLOSE(ref textRef);
		}
		this.Script = str + @"\" + "nextscript" + file_nr.ToString() + ".opt";

		STRNG_FILL_C(this.Script, ref tmp);
		TEXTFILE_CREATE(ref textRef, tmp, ref ok);
		if (ok == ICS_TRUE) {
			// The current "OPT" option map is written as the file's first object, which
			// next_script_read reads back and applies as options.
			MAP_GET_MAP_BY_NAME_C(ref map, "OPT", ref ok);
			if (ok == ICS_TRUE) {
				BTYP_create_map(ref obj, map);
				TEXTFILE_WRITE_OBJECT(ref textRef, obj);
			}
		}
		// The list's read position continues after the first element, so only the remaining
		// elements are appended, in list order.
		while (true) {
			BTYP_read_next_listobj_ref(nextScriptList, ref obj, ref ok);
			if (ok == ICS_FALSE)
				break;
			TEXTFILE_WRITE_OBJECT(ref textRef, obj);
		}
		TEXTFILE_CLOSE(ref textRef);
		STRNG_REMOVE(ref filename);
		STRNG_REMOVE(ref tmp);
		OBJ_remove_object(ref nextScriptList);
		OBJ_remove_object(ref obj);
		return true;
	}

	/// <summary>
	/// Reads the file named by Script, which is the file next_script_write produced in the previous
	/// iteration. The first object is a map applied as options. In each following object, the first
	/// map entry goes to SET_NEXT_SCRIPT and every later entry goes to SET_NEXT_SCRIPT_OPTION. The
	/// file is closed and removed whether or not it could be opened.
	/// </summary>
	private void next_script_read() {

		string str = Script;

		uint ok = 0;
		nint textRef = 0;

		STRNG_STRING filename = new();
		STRNG_STRING tmp = new();

		nint obj = 0;
		nint map = 0;

		STRNG_CREATE(ref filename);
		STRNG_CREATE(ref tmp);

		OBJ_init_objectvar(ref obj);

		STRNG_FILL_C(str, ref filename);
		TEXTFILE_OPEN(ref textRef, filename, ref ok);
		if (ok == ICS_TRUE) {
			TEXTFILE_READ_OBJECT(ref textRef, ref obj, ref ok);
			if (ok == ICS_TRUE) {
				BTYP_read_map(obj, ref map);
				MAP_RESET_READ(ref map);
				while (true) {
					MAP_READ_OBJECT(ref map, ref tmp, ref obj, ref ok);
					if (ok == ICS_FALSE)
						break;
					OPTION_SETOPT_OBJ(tmp, obj);
				}
			}
			while (true) {
				TEXTFILE_READ_OBJECT(ref textRef, ref obj, ref ok);
				if (ok == ICS_FALSE)
					break;
				// The count restarts for each object, so the first entry of every map is treated
				// as the script and the rest as its options.
				int count = 0;
				BTYP_read_map(obj, ref map);
				MAP_RESET_READ(ref map);
				while (true) {
					MAP_READ_OBJECT(ref map, ref tmp, ref obj, ref ok);
					if (ok == ICS_FALSE)
						break;
					if (count == 0) {
						ICSCPU_PUSH_OBJ(obj);
						ICSCPU_DO_METHOD_BY_NAME_C("ICS", "SET_NEXT_SCRIPT");
					}
					else {
						// The option name is pushed before its object, and the pair is then passed
						// to the engine's SET_NEXT_SCRIPT_OPTION method.
						ICSCPU_PUSHS(tmp);
						ICSCPU_PUSH_OBJ(obj);
						ICSCPU_DO_METHOD_BY_NAME_C("ICS", "SET_NEXT_SCRIPT_OPTION");
					}
					count++;
				}
			}
		}
		TEXTFILE_CLOSE(ref textRef);
		TEXTFILE_REMOVE(filename, ref ok);
		STRNG_REMOVE(ref filename);
		STRNG_REMOVE(ref tmp);
		OBJ_remove_object(ref obj);
	}

	/// <summary>
	/// loads ics.dll setup all callbak and call callback for init
	/// </summary>
	public ICS_Worker() {
		// Callback delegates are created once here and registered with the engine by Compile and
		// DoRun.
		displayLicense = new voidFunction(display_license);
		displayError = new voidFunction(display_error);
		displayStatus = new voidFunction(display_status);

		countInputObject = new voidFunction(count_input_object);
		countOutputObject = new voidFunction(count_output_object);
		setInputCount = new voidFunction(set_input_count);
		setOutputCount = new voidFunction(set_output_count);
		setErrorCount = new voidFunction(set_error_count);

		Script = "";
		License1 = "";
		License2 = "";
		Status = "";
		InputCount = 0;
		OutputCount = 0;
		ErrorCount = 0;
		ScriptSelectEnabled = false;
		ShowScriptEnabled = false;
		RunEnabled = false;
		ShowLogEnabled = false;
		CancelEnabled = false;

		// When the base directory ends in "\Debug\", the library path is resolved relative to it.
		// GetFullPath collapses the ".." segments, and in every other case the base directory
		// itself is used.
		string relativePath = "";
		if (AppContext.BaseDirectory.EndsWith("\\Debug\\"))
			relativePath = @"..\..\..\..\..\..\..\product\iltools\system\bin";
		icsLibraryPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, relativePath));

	}

	/// <summary>
	/// loads the engine; false, with the reason in Status, when it could not be loaded
	/// </summary>
	private bool Init() { 
		// Calls Terminate first, so a library still loaded from an earlier call is terminated and
		// freed before it is loaded again.
		Terminate();

		SetDllDirectory(icsLibraryPath);
		icsLibrary = LoadLibrary("ics");
		if (icsLibrary == IntPtr.Zero) {
			Status = "ics.dll not found or no matching version";
			return false;
		}
		// get function reference of all ICS-Function (self-defined delegates) 
		CLASS_CREATE_METHOD_C = DelegateBuilder<CLASS_CREATE_METHOD_C_delegate>(icsLibrary);
		CLASS_GET_METHOD_C = DelegateBuilder<CLASS_GET_METHOD_C_delegate>(icsLibrary);
		ICSPROC_INIT = DelegateBuilder<ICSPROC_INIT_delegate>(icsLibrary);
		ICSPROC_COMPILE = DelegateBuilder<ICSPROC_COMPILE_delegate>(icsLibrary);
		ICSPROC_RUN = DelegateBuilder<ICSPROC_RUN_delegate>(icsLibrary);
		ICSPROC_SET_MAIN_WINDOW = DelegateBuilder<ICSPROC_SET_MAIN_WINDOW_delegate>(icsLibrary);
		ICSPROC_TERMINATE = DelegateBuilder<ICSPROC_TERMINATE_delegate>(icsLibrary);
		ICSPROC_CANCEL = DelegateBuilder<ICSPROC_CANCEL_delegate>(icsLibrary);
		ICSLIB_UNLOAD = DelegateBuilder<ICSLIB_UNLOAD_delegate>(icsLibrary);
		LICENSE_check = DelegateBuilder<LICENSE_check_delegate>(icsLibrary);
		OPTION_LOAD_OPTIONS = DelegateBuilder<OPTION_LOAD_OPTIONS_delegate>(icsLibrary);
		OPTION_GETOPT_C = DelegateBuilder<OPTION_GETOPT_C_delegate>(icsLibrary);
		OPTION_GET_TEMP_DIR_C = DelegateBuilder<OPTION_GET_TEMP_DIR_C_delegate>(icsLibrary);
		OPTION_SETOPT_C = DelegateBuilder<OPTION_SETOPT_C_delegate>(icsLibrary);
		OPTION_SETOPT_OBJ = DelegateBuilder<OPTION_SETOPT_OBJ_delegate>(icsLibrary);
		ICSCPU_POPI = DelegateBuilder<ICSCPU_POPI_delegate>(icsLibrary);
		ICSCPU_PUSHI = DelegateBuilder<ICSCPU_PUSHI_delegate>(icsLibrary);
		ICSCPU_POPS_C = DelegateBuilder<ICSCPU_POPS_C_delegate>(icsLibrary);
		ICSCPU_POP_OBJ = DelegateBuilder<ICSCPU_POP_OBJ_delegate>(icsLibrary);
		ICSCPU_PUSH_OBJ = DelegateBuilder<ICSCPU_PUSH_OBJ_delegate>(icsLibrary);
		ICSCPU_PUSHS = DelegateBuilder<ICSCPU_PUSHS_delegate>(icsLibrary);
		ICSCPU_POPB = DelegateBuilder<ICSCPU_POPB_delegate>(icsLibrary);
		ICSCPU_DO_METHOD = DelegateBuilder<ICSCPU_DO_METHOD_delegate>(icsLibrary);
		ICSCPU_DO_METHOD_BY_NAME_C = DelegateBuilder<ICSCPU_DO_METHOD_BY_NAME_C_delegate>(icsLibrary);
		MESSAGE_GET_LOG = DelegateBuilder<MESSAGE_GET_LOG_delegate>(icsLibrary);
		MESSAGE_DISPLAY_ERROR1_C = DelegateBuilder<MESSAGE_DISPLAY_ERROR1_C_delegate>(icsLibrary);
		TEXTFILE_CREATE = DelegateBuilder<TEXTFILE_CREATE_delegate>(icsLibrary);
		TEXTFILE_OPEN = DelegateBuilder<TEXTFILE_OPEN_delegate>(icsLibrary);
		TEXTFILE_READ_OBJECT = DelegateBuilder<TEXTFILE_READ_OBJECT_delegate>(icsLibrary);
		TEXTFILE_CLOSE = DelegateBuilder<TEXTFILE_CLOSE_delegate>(icsLibrary);
		TEXTFILE_REMOVE = DelegateBuilder<TEXTFILE_REMOVE_delegate>(icsLibrary);
		TEXTFILE_WRITE_OBJECT = DelegateBuilder<TEXTFILE_WRITE_OBJECT_delegate>(icsLibrary);
		STRNG_CREATE = DelegateBuilder<STRNG_CREATE_delegate>(icsLibrary);
		STRNG_FILL_C = DelegateBuilder<STRNG_FILL_C_delegate>(icsLibrary);
		STRNG_REMOVE = DelegateBuilder<STRNG_REMOVE_delegate>(icsLibrary);
		OBJ_init_objectvar = DelegateBuilder<OBJ_init_objectvar_delegate>(icsLibrary);
		OBJ_remove_object = DelegateBuilder<OBJ_remove_object_delegate>(icsLibrary);
		BTYP_read_map = DelegateBuilder<BTYP_read_map_delegate>(icsLibrary);
		BTYP_create_map = DelegateBuilder<BTYP_create_map_delegate>(icsLibrary);
		BTYP_reset_read_list = DelegateBuilder<BTYP_reset_read_list_delegate>(icsLibrary);
		BTYP_read_next_listobj_ref = DelegateBuilder<BTYP_read_next_listobj_ref_delegate>(icsLibrary);
		MAP_RESET_READ = DelegateBuilder<MAP_RESET_READ_delegate>(icsLibrary);
		MAP_READ_OBJECT = DelegateBuilder<MAP_READ_OBJECT_delegate>(icsLibrary);
		MAP_GET_MAP_BY_NAME_C = DelegateBuilder<MAP_GET_MAP_BY_NAME_C_delegate>(icsLibrary);
		MAP_CREATE_NONAME = DelegateBuilder<MAP_CREATE_NONAME_delegate>(icsLibrary);
		MAP_REMOVE = DelegateBuilder<MAP_REMOVE_delegate>(icsLibrary);

		try { 
			ICSPROC_INIT();
		} catch (Exception) {
			Status = "ics.dll could not be loaded";
			return false;
		}

		// The full command line, including the program path, is passed as argv so the engine can
		// parse its own options.
		string[] cmdArgs = Environment.GetCommandLineArgs();
		OPTION_LOAD_OPTIONS(cmdArgs.Length, cmdArgs, null);
		StringBuilder str = new StringBuilder(1024);
		OPTION_GET_TEMP_DIR_C(str);
		// The log goes to ics.log in the engine's temp directory, and the path is also kept in
		// log_file for the window.
		log_file = Path.Combine(str.ToString(), @"ics.log");
		OPTION_SETOPT_C("log", log_file);
		OPTION_SETOPT_C("environment", "icsw");
		return true;
	}

	/// <summary>
	/// loads ics.dll setup all callbak and call callback for init do other inits
	/// </summary>
	public void Startup() {
		// Startup reads options only, loading the engine and unloading it again at the end. If any
		// of the four directory options is missing, it sets Status, unloads and returns early.
		if (!Init())
			return;
		StringBuilder value = new(255);
		// A return value of ICS_FALSE means the option is missing. Startup then unloads and leaves
		// ScriptSelectEnabled false, so no script can be chosen.
		if (OPTION_GETOPT_C("system_dir", value) == ICS_FALSE) {
			Status = "internal error: option system_dir not defined";
			Terminate();
			return;
		}
		system_dir = value.ToString();
		value.Clear();

		if (OPTION_GETOPT_C("temp_dir", value) == ICS_FALSE) {
			Status = "internal error: option temp_dir not defined";
			Terminate();
			return;
		}
		this.Temp_dir = value.ToString();
		value.Clear();

		if (OPTION_GETOPT_C("user_dir", value) == ICS_FALSE) {
			Status = "internal error: option user_dir not defined";
			Terminate();
			return;
		}
		user_dir = value.ToString();
		value.Clear();

		if (OPTION_GETOPT_C("root_dir", value) == ICS_FALSE) {
			Status = "internal error: option root_dir not defined";
			Terminate();
			return;
		}
		root_dir = value.ToString();
		value.Clear();

		ScriptSelectEnabled = true;

		value.Clear();
		// A leading backslash is removed, so "\x.ics" becomes "x.ics". The path is then tried as
		// given and against the user, system and root directories, and the first existing file is
		// used. If none exists, Script stays unchanged.
		if (OPTION_GETOPT_C("script", value) == ICS_TRUE) {
			string str = value.ToString();
			if (str.StartsWith(@"\"))
				str = str.Substring(1);
			value.Clear();
			if (File.Exists(str)) {
				Script = str;
			}else if (File.Exists(Path.Combine(user_dir, str))) {
				Script = Path.Combine(user_dir, str);
			}else if (File.Exists(Path.Combine(system_dir, str))) {
				Script = Path.Combine(system_dir, str);
			}else if (File.Exists(Path.Combine(user_dir, str))) {
				Script = Path.Combine(user_dir, str);
			}else if (File.Exists(Path.Combine(root_dir, str))) {
				Script = Path.Combine(root_dir, str);
			}
		}
		
		value.Clear();
		// The editor option replaces the default only when it is not blank.
		if (OPTION_GETOPT_C("editor", value) == ICS_TRUE) {
			var editor = value.ToString();
			if (!String.IsNullOrWhiteSpace(editor))
				ics_editor = editor; 
		}

		OPTION_SETOPT_C("log", log_file);

		ics_license_check_done = LICENSE_check() == ICS_TRUE;

		// we do not know , if "icss" is run inside a script
		// else we are not able to terminate after end of option readings		
		Terminate();
	}

	/// <summary>
	/// ics_terminate if ics.dll is still loaded
	/// </summary>
	private void Terminate() {

		// Looks for a loaded module named ics.dll, ignoring case. When found, it calls the
		// engine's terminate and unload functions through the delegates bound by the last Init,
		// then frees the module by its base address. When the library is not loaded, only the
		// trace lines are written.
		Trace.WriteLine("begin terminate");
		foreach (ProcessModule mod in Process.GetCurrentProcess().Modules) {
			if (mod.ModuleName.ToLower().Equals("ics.dll")) {
				Trace.WriteLine("ICSPROC_TERMINATE");
				ICSPROC_TERMINATE();
				Trace.WriteLine("ICSLIB_UNLOAD");
				ICSLIB_UNLOAD();
				if (!FreeLibrary(mod.BaseAddress)) {
					Trace.WriteLine("could not free library " + "ics.dll ");
				}
			}
		}
		Trace.WriteLine("end terminate");
	}

	/// <summary>
	///  compile the filename 
	/// </summary>
	/// <param name="filename">filename to compile</param>
	public void Compile(string filename) {
		// Loads a fresh engine, resets the display, sets the script option to the lower-cased file
		// name, and registers the license and error callbacks. It then compiles and unloads again.
		if (!Init())
			return;

		// reset
		InputCount = 0;
		OutputCount = 0;
		ErrorCount = 0;
		License1 = "";
		License2 = "";
		Status = "";
		InputCount = 0;
		OutputCount = 0;
		ErrorCount = 0;
		ShowLogEnabled = true;
		ShowScriptEnabled = true;
		RunEnabled = true;

		Script = filename;
		OPTION_SETOPT_C("script", filename.ToLower());

		uint ok = 0;
		// Fetched before the error callback is registered, so display_error can forward errors to
		// MESSAGE.DISPLAY during compilation.
		CLASS_GET_METHOD_C("MESSAGE", "DISPLAY", ref ics_message_display, ref ok);

		// catch license info
		CLASS_CREATE_METHOD_C("LICENSE", "DISPLAY", displayLicense, 2, 0, 'P', "", ref ok);
		// catch error 
		CLASS_CREATE_METHOD_C("MESSAGE", "ERROR", displayError, 0, 0, 'P', "", ref ok);

		if (Ics_compile())
			Status = "script compiled successfully";
		else 
			Status = "script compiled with errors, see logfile for details";

		if (!ics_license_check_done)
			LICENSE_check();

		Terminate();
	}

	/// <summary>
	/// run the ics script , where <em>script</em> is set
	/// </summary>
	public async void Run() {

		// Each loop iteration loads a fresh engine, compiles and runs one script, and unloads
		// again. The first iteration uses Script. Later iterations read the options file written
		// by the iteration before and take the "script" option it set. The loop continues only
		// while compile, run and next_script_write all return true. Because the method is async
		// void, callers cannot await it.
		bool firstScript = true;
		string mainScript = script;
		string runningScript = mainScript;
		bool cont;
		do {
			if (!Init())
				break;
			InputCount = 0;
			OutputCount = 0;
			ErrorCount = 0;
			Status = "";
			InputCount = 0;
			OutputCount = 0;
			ErrorCount = 0;
			
			// next_script_read must run before the script option is read, because it applies the
			// options stored in the file.
			if (!firstScript) {
				next_script_read();
				StringBuilder val = new StringBuilder(255);
				OPTION_GETOPT_C("script", val);
				runningScript = val.ToString();
			}
			firstScript = false;
			OPTION_SETOPT_C("silent", "");
			OPTION_SETOPT_C("script", runningScript);

			uint ok = 0;
			CLASS_GET_METHOD_C("MESSAGE", "DISPLAY", ref ics_message_display, ref ok);
			CLASS_CREATE_METHOD_C("MESSAGE", "ERROR", displayError, 0, 0, 'P', "", ref ok);

			cont = Ics_compile(); 
			if (!cont) {
				Status = "script compiled with errors, see logfile for details";
			}
			else {
				cont = await DoRun();
			}
			// Follow-up scripts are looked up only after a successful compile and a run that was
			// not aborted. A compile error or a Cancel ends the chain.
			if(cont)
				cont = next_script_write();
			
			Terminate();
		} while (cont);

		// next_script_write overwrites Script with temporary file paths, so the main script is
		// restored after the chain ends.
		Script = mainScript;
	}
	
	/// <summary>
	/// Meant to be called while DoRun is awaiting the run. DoRun reports the run as aborted when
	/// ICSPROC_RUN returns state 3.
	/// </summary>
	public void Cancel() {
		ICSPROC_CANCEL();
	}
}
