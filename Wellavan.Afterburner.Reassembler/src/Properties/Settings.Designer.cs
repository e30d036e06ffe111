namespace Wellavan.Afterburner.Reassembler.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.3." +
        "0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("^\\s*\\} // end of class _CLASS_NAME_PLACEHOLDER_\\r\\n")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string ClassEndRegex {
            get {
                return ((string)(this["ClassEndRegex"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("implements[^{]+\\[mscorlib\\]System\\.IDisposable")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string ClassImplementingIDisposableRegex {
            get {
                return ((string)(this["ClassImplementingIDisposableRegex"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute(@"    IL_0000:  ldarg.0
    IL_0001:  ldfld      class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitor _CLASS_REFERENCE_PLACEHOLDER__GENERIC_TYPE_ARGS_REFS_PLACEHOLDER_::_disposeCallMonitor
    IL_0006:  callvirt   instance void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitor::Undisposed()
")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string DisposeCallMonitorUndisposedIL {
            get {
                return ((string)(this["DisposeCallMonitorUndisposedIL"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int DisposeCallMonitorUndisposedILMaxStack {
            get {
                return ((int)(this["DisposeCallMonitorUndisposedILMaxStack"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("  .field private initonly class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime." +
            "Features.DisposeMonitoring.DisposeCallMonitor _disposeCallMonitor\r\n")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string DisposeCallMonitorFieldIL {
            get {
                return ((string)(this["DisposeCallMonitorFieldIL"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute(@"    IL_0000:  ldarg.0
    IL_0001:  ldfld      class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitor _CLASS_REFERENCE_PLACEHOLDER__GENERIC_TYPE_ARGS_REFS_PLACEHOLDER_::_disposeCallMonitor
    IL_0006:  brtrue.s   IL_0014
    IL_0008:  ldarg.0
    IL_0009:  ldarg.0
    IL_000a:  newobj     instance void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitor::.ctor(object)
    IL_000f:  stfld      class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitor _CLASS_REFERENCE_PLACEHOLDER__GENERIC_TYPE_ARGS_REFS_PLACEHOLDER_::_disposeCallMonitor
    IL_0014:  nop
")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string DisposeCallMonitorConstructorIL {
            get {
                return ((string)(this["DisposeCallMonitorConstructorIL"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int DisposeCallMonitorConstructorILMaxStack {
            get {
                return ((int)(this["DisposeCallMonitorConstructorILMaxStack"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute(".assembly extern mscorlib\r\n")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string MscorlibAssemblyRefMarker {
            get {
                return ((string)(this["MscorlibAssemblyRefMarker"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute(@"\s+IL_(?<Address>[\dABCDEFabcdef]{4}):")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string ILAddressRegex {
            get {
                return ((string)(this["ILAddressRegex"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("^\\s*} // end of method ")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string MethodEndRegex {
            get {
                return ((string)(this["MethodEndRegex"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("^\\s+\\.maxstack\\s+(?<MaxStack>\\d+)\\r\\n")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string MethodMaxStackRegex {
            get {
                return ((string)(this["MethodMaxStackRegex"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("^\\s*\\{\\r\\n")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string BlockStartRegex {
            get {
                return ((string)(this["BlockStartRegex"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("WARNING\\: Created Win32 resource file (?<FilePath>.*)\\r\\n")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string ResourceFileNameRegex {
            get {
                return ((string)(this["ResourceFileNameRegex"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute(".assembly extern _ASSEMBLY_NAME_PLACEHOLDER_")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string FrameworkAssemblyReferenceIL {
            get {
                return ((string)(this["FrameworkAssemblyReferenceIL"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute(@"^\.assembly (?!extern)")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string AssemblyDefinitionRegex {
            get {
                return ((string)(this["AssemblyDefinitionRegex"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("^\\.assembly extern _ASSEMBLY_NAME_PLACEHOLDER_")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string FrameworkAssemblyReferenceRegex {
            get {
                return ((string)(this["FrameworkAssemblyReferenceRegex"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("^\\s+\\.field ")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string FieldStartRegex {
            get {
                return ((string)(this["FieldStartRegex"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int DisposeCallMonitorConstructorILLastInstructionSize {
            get {
                return ((int)(this["DisposeCallMonitorConstructorILLastInstructionSize"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int DisposeCallMonitorUndisposedILLastInstructionSize {
            get {
                return ((int)(this["DisposeCallMonitorUndisposedILLastInstructionSize"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("^\\s+\\.locals init\\s+\\(")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string MethodLocalVariablesRegex {
            get {
                return ((string)(this["MethodLocalVariablesRegex"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("(\\s*\\[\\d+\\]\\s+)?(?<Variable>.+)[,\\)]\\r\\n")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string MethodLocalVariableRegex {
            get {
                return ((string)(this["MethodLocalVariableRegex"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute(@"    IL_0000:  stloc_TEMP_LOCK_PLACEHOLDER_
    .try
    {
      .try
      {
        IL_0001:  ldloc_TEMP_LOCK_PLACEHOLDER_
        IL_0002:  ldstr ""_CONTEXT_PLACEHOLDER_""
        IL_0007:  newobj instance void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.AfterburnerEntryContext::.ctor(string)
        IL_000c:  ldsfld     class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.AfterburnerOptions _NAMESPACE_PLACEHOLDER_.Wellavan_Afterburner_AfterburnerOptions::AfterburnerOptions
        IL_0011:  call class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.LockNestingLevelState [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.SyncPrimitiveEntries::BeforeLockEnter(object,
                        class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.AfterburnerEntryContext,
                        class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.AfterburnerOptions)
        IL_0016:  stloc _LOCK_NESTING_LEVEL_STATE_PLACEHOLDER_
        IL_0017:  ldloc_TEMP_LOCK_PLACEHOLDER_")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string SyncPrimitiveEntriesBeforeLockEnterIL {
            get {
                return ((string)(this["SyncPrimitiveEntriesBeforeLockEnterIL"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int SyncPrimitiveEntriesBeforeLockEnterILLastInstructionSize {
            get {
                return ((int)(this["SyncPrimitiveEntriesBeforeLockEnterILLastInstructionSize"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int SyncPrimitiveEntriesILMaxStack {
            get {
                return ((int)(this["SyncPrimitiveEntriesILMaxStack"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute(@"        IL_0000:  ldloc _LOCK_NESTING_LEVEL_STATE_PLACEHOLDER_
        IL_0001:  ldsfld     class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.AfterburnerOptions _NAMESPACE_PLACEHOLDER_.Wellavan_Afterburner_AfterburnerOptions::AfterburnerOptions
        IL_0006:  call       void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.SyncPrimitiveEntries::AfterLockEnter(class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.LockNestingLevelState,
                        class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.AfterburnerOptions)
")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string SyncPrimitiveEntriesAfterLockEnterIL {
            get {
                return ((string)(this["SyncPrimitiveEntriesAfterLockEnterIL"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int SyncPrimitiveEntriesAfterLockEnterILLastInstructionSize {
            get {
                return ((int)(this["SyncPrimitiveEntriesAfterLockEnterILLastInstructionSize"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute(@"        IL_0000:  ldloc _LOCK_NESTING_LEVEL_STATE_PLACEHOLDER_
        IL_0001:  ldsfld     class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.AfterburnerOptions _NAMESPACE_PLACEHOLDER_.Wellavan_Afterburner_AfterburnerOptions::AfterburnerOptions
        IL_0006:  call       object [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.SyncPrimitiveEntries::BeforeLockExit(object, class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.LockNestingLevelState,
                        class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.AfterburnerOptions)
")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string SyncPrimitiveEntriesBeforeLockExitIL {
            get {
                return ((string)(this["SyncPrimitiveEntriesBeforeLockExitIL"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int SyncPrimitiveEntriesBeforeLockExitILLastInstructionSize {
            get {
                return ((int)(this["SyncPrimitiveEntriesBeforeLockExitILLastInstructionSize"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute(@"        IL_0000:  leave.s    IL_000a
      }  // end .try
      catch [mscorlib]System.Threading.ThreadInterruptedException 
      {
        IL_0002:  pop 
        IL_0003:  ldloc _LOCK_NESTING_LEVEL_STATE_PLACEHOLDER_
        IL_0004:  call       void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.SyncPrimitiveEntries::ThrowDeadlockException(class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.LockNestingLevelState)
        IL_0009:  rethrow
      }  // end handler
      IL_000a:  leave.s    IL_0018
    }  // end .try
    finally
    {
      IL_000c:  ldloc _LOCK_NESTING_LEVEL_STATE_PLACEHOLDER_
      IL_000d:  ldsfld     class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.AfterburnerOptions _NAMESPACE_PLACEHOLDER_.Wellavan_Afterburner_AfterburnerOptions::AfterburnerOptions
      IL_0012:  call       void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.SyncPrimitiveEntries::AfterLockExit(class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.LockNestingLevelState,
                      class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.AfterburnerOptions)
      IL_0017:  endfinally
    }  // end handler
    IL_0018:  nop
")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string SyncPrimitiveEntriesAfterLockExitIL {
            get {
                return ((string)(this["SyncPrimitiveEntriesAfterLockExitIL"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int SyncPrimitiveEntriesAfterLockExitILLastInstructionSize {
            get {
                return ((int)(this["SyncPrimitiveEntriesAfterLockExitILLastInstructionSize"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("[mscorlib]System.Threading.Monitor")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string SystemThreadingMonitorTypeText {
            get {
                return ((string)(this["SystemThreadingMonitorTypeText"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("(?<Short>\\.s)?\\s+IL_(?<Address>[\\dABCDEFabcdef]{4})[^:]")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string ILBranchRegex {
            get {
                return ((string)(this["ILBranchRegex"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute(@".try
{
    IL_0000:  ldstr      ""_CLASS_REFERENCE_PLACEHOLDER_""
    IL_0005:  ldstr      ""_METHOD_NAME_PLACEHOLDER_""
    IL_000a:  call       void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.ThreadEntries::EnterMethod(string, string)
")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string ThreadEntriesMethodEnterIL {
            get {
                return ((string)(this["ThreadEntriesMethodEnterIL"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int ThreadEntriesMethodEnterILMaxStack {
            get {
                return ((int)(this["ThreadEntriesMethodEnterILMaxStack"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int ThreadEntriesMethodEnterILLastInstructionSize {
            get {
                return ((int)(this["ThreadEntriesMethodEnterILLastInstructionSize"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute(@"    IL_0000:  leave.s    IL_0012
}  // end .try
finally
{
    IL_0002:  ldstr      ""_CLASS_REFERENCE_PLACEHOLDER_""
    IL_0007:  ldstr      ""_METHOD_NAME_PLACEHOLDER_""
    IL_000c:  call       void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.ThreadEntries::ExitMethod(string, string)
    IL_0011:  endfinally
}  // end handler
IL_0012:  nop
")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string ThreadEntriesMethodExitIL {
            get {
                return ((string)(this["ThreadEntriesMethodExitIL"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int ThreadEntriesMethodExitILMaxStack {
            get {
                return ((int)(this["ThreadEntriesMethodExitILMaxStack"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int ThreadEntriesMethodExitILLastInstructionSize {
            get {
                return ((int)(this["ThreadEntriesMethodExitILLastInstructionSize"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute(@"^(?<Return>\s+IL_[\dABCDEFabcdef]{4}:\s+(ret|throw))?\s*} // end of method")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string ReturnInstructionRegex {
            get {
                return ((string)(this["ReturnInstructionRegex"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("^\\s+\\.method\\s+[^\\{]+(?<MethodScope>instance|static)(?<MethodReturnType>[^\\{]+" +
            ")\\s+(?<MethodName>(?:\\\'[^\\\']+\\\')|(?:[\\w\\.\\`!$]+))(?:\\<[^\\{]+\\>)?\\((?<Metho" +
            "dArguments>[^\\)]*)\\)[^\\{]+\\{")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string MethodStartRegex {
            get {
                return ((string)(this["MethodStartRegex"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("^\\s*\\.class(\\s+\\w+)+\\s+(?<ClassName>(\\\'[^\\\']+\\\')|([\\w\\.\\`/!$]+))(?<Generic" +
            "TypeArgs>\\<[^\\{]+\\>)?\\s+extends[^\\{]+\\{")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string ClassStartRegex {
            get {
                return ((string)(this["ClassStartRegex"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute(@".class private abstract auto ansi sealed beforefieldinit _NAMESPACE_PLACEHOLDER_.Wellavan_Afterburner_AfterburnerOptions
       extends [mscorlib]System.Object
{
  .field static assembly initonly class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.AfterburnerOptions AfterburnerOptions
  .method private hidebysig specialname rtspecialname static 
          void  .cctor() cil managed
  {
    // Code size       15 (0xf)
    .maxstack  9
    IL_0000:  ldc.i4._DEADLOCK_DETECTION_ENABLED_PLACEHOLDER_
    IL_0001:  ldc.i4._DEADLOCK_PREDICTION_ENABLED_PLACEHOLDER_
    IL_0002:  ldc.i4._THREADS_MAP_ENABLED_PLACEHOLDER_
    IL_0003:  ldc.i4._DEADLOCK_DETECTION_STACKS_PLACEHOLDER_
    IL_0004:  ldc.i4._DEADLOCK_DETECTION_OPTIMIZED_PLACEHOLDER_
    IL_0005:  newobj     instance void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.AfterburnerOptions::.ctor(bool,
                                                                                                                      bool,
                                                                                                                      bool,
                                                                                                                      bool,
                                                                                                                      bool)
    IL_000a:  stsfld     class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.AfterburnerOptions _NAMESPACE_PLACEHOLDER_.Wellavan_Afterburner_AfterburnerOptions::AfterburnerOptions
    IL_000f:  ret
  } // end of method Wellavan_Afterburner_AfterburnerOptions::.cctor

} // end of class _NAMESPACE_PLACEHOLDER_.Wellavan_Afterburner_AfterburnerOptions")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string AfterburnerOptionsIL {
            get {
                return ((string)(this["AfterburnerOptionsIL"]));
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool DeadlockDetectionStacks {
            get {
                return ((bool)(this["DeadlockDetectionStacks"]));
            }
            set {
                this["DeadlockDetectionStacks"] = value;
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute(@"
  .method family hidebysig virtual instance void 
          Finalize() cil managed
  {
    .maxstack  1
    .try
    {
      IL_0000:  ldarg.0
      IL_0001:  ldfld      class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitor _CLASS_REFERENCE_PLACEHOLDER__GENERIC_TYPE_ARGS_REFS_PLACEHOLDER_::_disposeCallMonitor
      IL_0006:  callvirt   instance void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitor::Undisposed()
      IL_000b:  leave.s    IL_0014
    }  // end .try
    finally
    {
      IL_000d:  ldarg.0
      IL_000e:  call       instance void [mscorlib]System.Object::Finalize()
      IL_0013:  endfinally
    }  // end handler
    IL_0014:  ret
  } // end of method _CLASS_REFERENCE_PLACEHOLDER_::Finalize")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string DisposeCallMonitorFinalizeIL {
            get {
                return ((string)(this["DisposeCallMonitorFinalizeIL"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute(@"  .field private initonly class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitorForStruct _disposeCallMonitorForStruct
")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string DisposeCallMonitorForStructFieldIL {
            get {
                return ((string)(this["DisposeCallMonitorForStructFieldIL"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute(@"    IL_0000:  ldarg.0
    IL_0001:  ldfld      class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitorForStruct _CLASS_REFERENCE_PLACEHOLDER__GENERIC_TYPE_ARGS_REFS_PLACEHOLDER_::_disposeCallMonitorForStruct
    IL_0006:  brtrue.s   IL_001e
    IL_0008:  ldarg.0
    IL_0009:  ldarg.0
    IL_000a:  ldobj      _CLASS_REFERENCE_PLACEHOLDER__GENERIC_TYPE_ARGS_REFS_PLACEHOLDER_
    IL_000f:  box        _CLASS_REFERENCE_PLACEHOLDER__GENERIC_TYPE_ARGS_REFS_PLACEHOLDER_
    IL_0014:  newobj     instance void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitorForStruct::.ctor(object)
    IL_0019:  stfld      class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitorForStruct _CLASS_REFERENCE_PLACEHOLDER__GENERIC_TYPE_ARGS_REFS_PLACEHOLDER_::_disposeCallMonitorForStruct
    IL_001e:  nop
")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string DisposeCallMonitorForStructConstructorIL {
            get {
                return ((string)(this["DisposeCallMonitorForStructConstructorIL"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int DisposeCallMonitorForStructConstructorILLastInstructionSize {
            get {
                return ((int)(this["DisposeCallMonitorForStructConstructorILLastInstructionSize"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int DisposeCallMonitorForStructConstructorILMaxStack {
            get {
                return ((int)(this["DisposeCallMonitorForStructConstructorILMaxStack"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute(@"    IL_0000:  ldarg.0
    IL_0001:  ldfld      class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitorForStruct _CLASS_REFERENCE_PLACEHOLDER__GENERIC_TYPE_ARGS_REFS_PLACEHOLDER_::_disposeCallMonitorForStruct
    IL_0006:  callvirt   instance void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitorForStruct::Dispose()
")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string DisposeCallMonitorForStructDisposeIL {
            get {
                return ((string)(this["DisposeCallMonitorForStructDisposeIL"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int DisposeCallMonitorForStructDisposeILLastInstructionSize {
            get {
                return ((int)(this["DisposeCallMonitorForStructDisposeILLastInstructionSize"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int DisposeCallMonitorForStructDisposeILMaxStack {
            get {
                return ((int)(this["DisposeCallMonitorForStructDisposeILMaxStack"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("IL_0000:")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string FirstAddressRegex {
            get {
                return ((string)(this["FirstAddressRegex"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("\\s+IL_[\\dABCDEFabcdef]{4}:  call\\s+instance void _BASE_TYPE_PLACEHOLDER_::\\." +
            "ctor\\([^\\)]*\\)\\r\\n(\\s+IL_[\\dABCDEFabcdef]{4}:  nop\\r\\n)?")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string BaseCtorCallRegex {
            get {
                return ((string)(this["BaseCtorCallRegex"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("\\s+IL_[\\dABCDEFabcdef]{4}:  call\\s+instance void _CLASS_REFERENCE_PLACEHOLDER__G" +
            "ENERIC_TYPE_ARGS_REFS_PLACEHOLDER_::\\.ctor\\([^\\)]*\\)\\r\\n(\\s+IL_[\\dABCDEFabcdef]{4}:  nop" +
            "\\r\\n)?")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string CtorCallRegex {
            get {
                return ((string)(this["CtorCallRegex"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute(@"    IL_0000:  stloc      _RETURN_VALUE_VARIABLE_PLACEHOLDER_
    IL_0001:  leave.s    IL_0013
}  // end .try
finally
{
    IL_0003:  ldstr      ""_CLASS_REFERENCE_PLACEHOLDER_""
    IL_0008:  ldstr      ""_METHOD_NAME_PLACEHOLDER_""
    IL_000d:  call       void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.ThreadEntries::ExitMethod(string, string)
    IL_0012:  endfinally
}  // end handler
IL_0013:  ldloc      _RETURN_VALUE_VARIABLE_PLACEHOLDER_
")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string ThreadEntriesMethodExitWithReturnIL {
            get {
                return ((string)(this["ThreadEntriesMethodExitWithReturnIL"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int ThreadEntriesMethodExitWithReturnILLastInstructionSize {
            get {
                return ((int)(this["ThreadEntriesMethodExitWithReturnILLastInstructionSize"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int ThreadEntriesMethodExitWithReturnILMaxStack {
            get {
                return ((int)(this["ThreadEntriesMethodExitWithReturnILMaxStack"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute(@"}  // end .try
finally
{
    IL_0000:  ldstr      ""_CLASS_REFERENCE_PLACEHOLDER_""
    IL_0005:  ldstr      ""_METHOD_NAME_PLACEHOLDER_""
    IL_000a:  call       void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.ThreadEntries::ExitMethod(string, string)
    IL_000f:  endfinally
}  // end handler
")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string ThreadEntriesInfiniteMethodExitIL {
            get {
                return ((string)(this["ThreadEntriesInfiniteMethodExitIL"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int ThreadEntriesInfiniteMethodExitILLastInstructionSize {
            get {
                return ((int)(this["ThreadEntriesInfiniteMethodExitILLastInstructionSize"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int ThreadEntriesInfiniteMethodExitILMaxStack {
            get {
                return ((int)(this["ThreadEntriesInfiniteMethodExitILMaxStack"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("extends\\s+(?<BaseType>(class\\s+)?((\\\'[^\\\']+\\\')|([\\[\\]\\w\\.\\`/!$]+))(\\<[^\\{]" +
            "+\\>)?)")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string BaseTypeRegex {
            get {
                return ((string)(this["BaseTypeRegex"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute(@"::\.ctor\(string\) = \( (?:(?:[\dABCDEFabcdef]{2} )+[ \t]*(?:\))?[ \t]+//[ \t]+(?<Text>.+)\r\n\s*)+")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string AssemblyAttributeTextRegex {
            get {
                return ((string)(this["AssemblyAttributeTextRegex"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute(@"::\.ctor\(bool\) = \( (?:[\dABCDEFabcdef]{2} ){2}0(?<Bool>[01])(?: [\dABCDEFabcdef]{2}){2} \)")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string AssemblyAttributeBoolRegex {
            get {
                return ((string)(this["AssemblyAttributeBoolRegex"]));
            }
        }
    }
}
