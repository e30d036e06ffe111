namespace Wellavan.Afterburner.Lib.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator"+
        "", "9.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("}\r\n")]
        public string BlockEndMarker {
            get {
                return ((string)(this["BlockEndMarker"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("^\\s*\\} // end of class _CLASS_REFERENCE_PLACEHOLDER_\\r\\n")]
        public string ClassEndRegex {
            get {
                return ((string)(this["ClassEndRegex"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("extends\\s+(?<BaseType>(class\\s+)?((\\'[^\\']+\\')|([\\[\\]\\w\\.\\`/!]+))(\\<[^\\{]+\\>)?)\\s+implements[^{]+\\[mscorlib\\]System\\.IDisposable")]
        public string ClassImplementingIDisposableRegex {
            get {
                return ((string)(this["ClassImplementingIDisposableRegex"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("    IL_0000:  ldarg.0\r\n" +
            "    IL_0001:  ldfld      class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitor _CLASS_REFERENCE_PLACEHOLDER__GENERIC_TYPE_ARGS_REFS_PLACEHOLDER_::_disposeCallMonitor\r\n" +
            "    IL_0006:  callvirt   instance void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitor::Undisposed()\r\n")]
        public string DisposeCallMonitorUndisposedIL {
            get {
                return ((string)(this["DisposeCallMonitorUndisposedIL"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int DisposeCallMonitorUndisposedILMaxStack {
            get {
                return ((int)(this["DisposeCallMonitorUndisposedILMaxStack"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("  .field private initonly class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Run" +
            "time.Features.DisposeMonitoring.DisposeCallMonitor _disposeCallMonitor\r\n")]
        public string DisposeCallMonitorFieldIL {
            get {
                return ((string)(this["DisposeCallMonitorFieldIL"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("    IL_0000:  ldarg.0\r\n" +
            "    IL_0001:  ldfld      class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitor _CLASS_REFERENCE_PLACEHOLDER__GENERIC_TYPE_ARGS_REFS_PLACEHOLDER_::_disposeCallMonitor\r\n" +
            "    IL_0006:  brtrue.s   IL_0014\r\n" +
            "    IL_0008:  ldarg.0\r\n" +
            "    IL_0009:  ldarg.0\r\n" +
            "    IL_000a:  newobj     instance void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitor::.ctor(object)\r\n" +
            "    IL_000f:  stfld      class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitor _CLASS_REFERENCE_PLACEHOLDER__GENERIC_TYPE_ARGS_REFS_PLACEHOLDER_::_disposeCallMonitor\r\n" +
            "    IL_0014:  nop\r\n")]
        public string DisposeCallMonitorConstructorIL {
            get {
                return ((string)(this["DisposeCallMonitorConstructorIL"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int DisposeCallMonitorConstructorILMaxStack {
            get {
                return ((int)(this["DisposeCallMonitorConstructorILMaxStack"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(".assembly extern mscorlib\r\n")]
        public string MscorlibAssemblyRefMarker {
            get {
                return ((string)(this["MscorlibAssemblyRefMarker"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("\\s+IL_(?<Address>[\\dABCDEFabcdef]{4}):")]
        public string ILAddressRegex {
            get {
                return ((string)(this["ILAddressRegex"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("^\\s*} // end of method ")]
        public string MethodEndRegex {
            get {
                return ((string)(this["MethodEndRegex"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("^\\s+\\.maxstack\\s+(?<MaxStack>\\d+)\\r\\n")]
        public string MethodMaxStackRegex {
            get {
                return ((string)(this["MethodMaxStackRegex"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("^\\s*\\{\\r\\n")]
        public string BlockStartRegex {
            get {
                return ((string)(this["BlockStartRegex"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("WARNING\\: Created Win32 resource file (?<FilePath>.*)\\r\\n")]
        public string ResourceFileNameRegex {
            get {
                return ((string)(this["ResourceFileNameRegex"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(".assembly extern _ASSEMBLY_NAME_PLACEHOLDER_")]
        public string FrameworkAssemblyReferenceIL {
            get {
                return ((string)(this["FrameworkAssemblyReferenceIL"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("^\\.assembly (?!extern)")]
        public string AssemblyDefinitionRegex {
            get {
                return ((string)(this["AssemblyDefinitionRegex"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("^\\.assembly extern _ASSEMBLY_NAME_PLACEHOLDER_")]
        public string FrameworkAssemblyReferenceRegex {
            get {
                return ((string)(this["FrameworkAssemblyReferenceRegex"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("^\\s+\\.field ")]
        public string FieldStartRegex {
            get {
                return ((string)(this["FieldStartRegex"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int DisposeCallMonitorConstructorILLastInstructionSize {
            get {
                return ((int)(this["DisposeCallMonitorConstructorILLastInstructionSize"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int DisposeCallMonitorUndisposedILLastInstructionSize {
            get {
                return ((int)(this["DisposeCallMonitorUndisposedILLastInstructionSize"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("^\\s+\\.locals init\\s+\\(")]
        public string MethodLocalVariablesRegex {
            get {
                return ((string)(this["MethodLocalVariablesRegex"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("(\\s*\\[\\d+\\]\\s+)?(?<Variable>.+)[,\\)]\\r\\n")]
        public string MethodLocalVariableRegex {
            get {
                return ((string)(this["MethodLocalVariableRegex"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("^(?<Duplication>\\s+IL_[\\dABCDEFabcdef]{4}:  dup\\r\\n\\s+IL_[\\dABCDEFabcdef]{4}:  stl" +
            "oc(?<TempLockObjectRef>.+)\\r\\n)?(?<MonitorEnter>\\s+IL_[\\dABCDEFabcdef]{4}:  call" +
            "\\s+void \\[mscorlib\\]System\\.Threading\\.Monitor::Enter\\(object\\)\\r\\n)(\\s+IL_" +
            "[\\dABCDEFabcdef]{4}:  nop\\r\\n)?(?<FollowedByTry>(\\s+\\.line \\d+,\\d+ : \\d+,\\d+" +
            " '.*'\\r\\n)?\\s+\\.try\\r\\n\\s+{\\r\\n(\\s+IL_[\\dABCDEFabcdef]{4}:  nop\\r\\" +
            "n)?)?")]
        public string MonitorEnterCallRegex {
            get {
                return ((string)(this["MonitorEnterCallRegex"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("    IL_0000:  stloc_TEMP_LOCK_PLACEHOLDER_\r\n" +
            "    IL_0001:  ldloca _CS_NESTING_LEVEL_STATE_PLACEHOLDER_\r\n" +
            "    IL_0005:  initobj [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.CSNestingLevelState\r\n" +
            "    .try\r\n" +
            "    {\r\n" +
            "      IL_000b:  ldloc_TEMP_LOCK_PLACEHOLDER_\r\n" +
            "      IL_000c:  ldsfld     class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.DeadlockDetectorOptions _NAMESPACE_PLACEHOLDER_.Wellavan_Afterburner_DeadlockDetectorOptions::DeadlockDetectorOptions\r\n" +
            "      IL_0011:  call valuetype [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.CSNestingLevelState [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.DeadlockDetector::BeforeCSEnter(object,\r\n" +
            "                      class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.DeadlockDetectorOptions)\r\n" +
            "      IL_0016:  stloc _CS_NESTING_LEVEL_STATE_PLACEHOLDER_\r\n" +
            "      IL_0017:  ldloc_TEMP_LOCK_PLACEHOLDER_\r\n")]
        public string DeadlockDetectorBeforeCSEnterIL {
            get {
                return ((string)(this["DeadlockDetectorBeforeCSEnterIL"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int DeadlockDetectorBeforeCSEnterILLastInstructionSize {
            get {
                return ((int)(this["DeadlockDetectorBeforeCSEnterILLastInstructionSize"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        public int DeadlockDetectorILMaxStack {
            get {
                return ((int)(this["DeadlockDetectorILMaxStack"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("        IL_0000:  ldloc _CS_NESTING_LEVEL_STATE_PLACEHOLDER_\r\n        IL_0001:" +
            "  call       void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Feat" +
            "ures.DeadlockDetection.DeadlockDetector::AfterCSEnter(valuetype [Wellavan.Afterburn" +
            "er.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.CSNestingLevelSt" +
            "ate)\r\n")]
        public string DeadlockDetectorAfterCSEnterIL {
            get {
                return ((string)(this["DeadlockDetectorAfterCSEnterIL"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int DeadlockDetectorAfterCSEnterILLastInstructionSize {
            get {
                return ((int)(this["DeadlockDetectorAfterCSEnterILLastInstructionSize"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("^(?<MonitorExit>\\s+IL_[\\dABCDEFabcdef]{4}:  call\\s+void \\[mscorlib\\]System" +
            "\\.Threading\\.Monitor::Exit\\(object\\)\\r\\n)(\\s+IL_[\\dABCDEFabcdef]{4}:  no" +
            "p\\s+\\.line \\d+,\\d+ : \\d+,\\d+ '.*'\\r\\n)?(\\s+IL_[\\dABCDEFabcdef]{4}:  no" +
            "p\\r\\n)?(?<FollowedByEndfinally>\\s+IL_[\\dABCDEFabcdef]{4}:  endfinally\\r\\n(\\s+\\.lin" +
            "e \\d+,\\d+ : \\d+,\\d+ '.*'\\r\\n)?\\s+\\}  // end handler\\r\\n(\\s+IL_[\\dAB" +
            "CDEFabcdef]{4}:  nop\\r\\n)?)?")]
        public string MonitorExitCallRegex {
            get {
                return ((string)(this["MonitorExitCallRegex"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("        IL_0000:  ldloc _CS_NESTING_LEVEL_STATE_PLACEHOLDER_\r\n" +
            "        IL_0001:  ldsfld     class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.DeadlockDetectorOptions _NAMESPACE_PLACEHOLDER_.Wellavan_Afterburner_DeadlockDetectorOptions::DeadlockDetectorOptions\r\n" +
            "        IL_0006:  call       object [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.DeadlockDetector::BeforeCSExit(object, valuetype [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.CSNestingLevelState,\r\n" +
            "                                     class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.DeadlockDetectorOptions)\r\n")]
        public string DeadlockDetectorBeforeCSExitIL {
            get {
                return ((string)(this["DeadlockDetectorBeforeCSExitIL"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int DeadlockDetectorBeforeCSExitILLastInstructionSize {
            get {
                return ((int)(this["DeadlockDetectorBeforeCSExitILLastInstructionSize"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("      IL_0000:  leave.s    IL_0009\r\n" +
            "    }  // end .try\r\n" +
            "    finally\r\n" +
            "    {\r\n" +
            "      IL_0002:  ldloc _CS_NESTING_LEVEL_STATE_PLACEHOLDER_\r\n" +
            "      IL_0003:  call       void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.DeadlockDetector::AfterCS(valuetype [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.CSNestingLevelState)\r\n" +
            "      IL_0008:  endfinally\r\n" +
            "    }  // end handler\r\n" +
            "    IL_0009:  nop\r\n")]
        public string DeadlockDetectorAfterCSExitIL {
            get {
                return ((string)(this["DeadlockDetectorAfterCSExitIL"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int DeadlockDetectorAfterCSExitILLastInstructionSize {
            get {
                return ((int)(this["DeadlockDetectorAfterCSExitILLastInstructionSize"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("[mscorlib]System.Threading.Monitor")]
        public string MonitorTypeText {
            get {
                return ((string)(this["MonitorTypeText"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("(?<Short>\\.s)?\\s+IL_(?<Address>[\\dABCDEFabcdef]{4})[^:]")]
        public string ILBranchRegex {
            get {
                return ((string)(this["ILBranchRegex"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("    IL_0000:  ldstr      \"_CLASS_REFERENCE_PLACEHOLDER_\"\r\n" +
            "    IL_0005:  ldstr      \"_METHOD_NAME_PLACEHOLDER_\"\r\n" +
            "    IL_000a:  call       void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Fe" +
            "atures.ThreadsMap.ThreadsMap::EnterClassMethod(string, string)\r\n")]
        public string ThreadsMapMethodEnterIL {
            get {
                return ((string)(this["ThreadsMapMethodEnterIL"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int ThreadsMapMethodEnterILMaxStack {
            get {
                return ((int)(this["ThreadsMapMethodEnterILMaxStack"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int ThreadsMapMethodEnterILLastInstructionSize {
            get {
                return ((int)(this["ThreadsMapMethodEnterILLastInstructionSize"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("    IL_0000:  ldstr      \"_CLASS_REFERENCE_PLACEHOLDER_\"\r\n" +
            "    IL_0005:  ldstr      \"_METHOD_NAME_PLACEHOLDER_\"\r\n" +
            "    IL_000a:  call       void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Fe" +
            "atures.ThreadsMap.ThreadsMap::ExitClassMethod(string, string)\r\n")]
        public string ThreadsMapMethodExitIL {
            get {
                return ((string)(this["ThreadsMapMethodExitIL"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int ThreadsMapMethodExitILMaxStack {
            get {
                return ((int)(this["ThreadsMapMethodExitILMaxStack"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int ThreadsMapMethodExitILLastInstructionSize {
            get {
                return ((int)(this["ThreadsMapMethodExitILLastInstructionSize"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("^\\s+IL_[\\dABCDEFabcdef]{4}:\\s+((ret)|(throw))\r\n\\s*} // end of method ")]
        public string ReturnInstructionRegex {
            get {
                return ((string)(this["ReturnInstructionRegex"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("^\\s*\\.method\\s+([^\\{]+)\\s+(?<MethodName>(\\'[^\\']+\\')|([\\w" +
            "\\.]+))(\\<[^\\{]+\\>)?\\((?<MethodArguments>[^\\)]*)\\)[^\\{]+\\{")]
        public string MethodStartRegex {
            get {
                return ((string)(this["MethodStartRegex"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("^\\s*\\.class(\\s+\\w+)+\\s+(?<ClassName>(\\'[^\\']+\\')|([\\w\\.\\`/!]" +
            "+))(?<GenericTypeArgs>\\<[^\\{]+\\>)?\\s+extends[^\\{]+\\{")]
        public string ClassStartRegex {
            get {
                return ((string)(this["ClassStartRegex"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("^\\s+IL_[\\dABCDEFabcdef]{4}:  call\\s+bool \\[mscorlib\\]System\\.Threading\\.Mo" +
            "nitor::TryEnter\\(object(?<Timeout>,\\s+(int32|valuetype \\[mscorlib\\]System\\.Time" +
            "Span))?\\)\\r\\n")]
        public string MonitorTryEnterCallRegex {
            get {
                return ((string)(this["MonitorTryEnterCallRegex"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("    IL_0000:  ldsfld     class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.DeadlockDetectorOptions _NAMESPACE_PLACEHOLDER_.Wellavan_Afterburner_DeadlockDetectorOptions::DeadlockDetectorOptions\r\n" +
            "    IL_0005:  call void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.DeadlockDetector::Enter(object, class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.DeadlockDetectorOptions)\r\n")]
        public string DeadlockDetectorEnterIL {
            get {
                return ((string)(this["DeadlockDetectorEnterIL"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("      IL_0000:  ldsfld     class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.DeadlockDetectorOptions _NAMESPACE_PLACEHOLDER_.Wellavan_Afterburner_DeadlockDetectorOptions::DeadlockDetectorOptions\r\n" +
            "      IL_0005:  call bool [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.DeadlockDetector::TryEnter(object_TIMEOUT_ARG_PLACEHOLDER_,\r\n" +
            "                      class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.DeadlockDetectorOptions)\r\n")]
        public string DeadlockDetectorTryEnterIL {
            get {
                return ((string)(this["DeadlockDetectorTryEnterIL"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int DeadlockDetectorEnterILLastInstructionSize {
            get {
                return ((int)(this["DeadlockDetectorEnterILLastInstructionSize"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int DeadlockDetectorTryEnterILLastInstructionSize {
            get {
                return ((int)(this["DeadlockDetectorTryEnterILLastInstructionSize"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(".class private abstract auto ansi sealed beforefieldinit _NAMESPACE_PLACEHOLDER_.Wellavan_Afterburner_DeadlockDetectorOptions\r\n" +
            "       extends [mscorlib]System.Object\r\n" +
            "{\r\n" +
            "  .field static assembly initonly class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.DeadlockDetectorOptions DeadlockDetectorOptions\r\n" +
            "  .method private hidebysig specialname rtspecialname static \r\n" +
            "          void  .cctor() cil managed\r\n" +
            "  {\r\n" +
            "    // Code size       14 (0xe)\r\n" +
            "    .maxstack  8\r\n" +
            "    IL_0000:  ldc.i4._DEADLOCK_DETECTION_ENABLED_PLACEHOLDER_\r\n" +
            "    IL_0001:  ldc.i4._DEADLOCK_PREDICTION_ENABLED_PLACEHOLDER_\r\n" +
            "    IL_0002:  ldc.i4._DEADLOCK_DETECTION_OPTIMIZED_PLACEHOLDER_\r\n" +
            "    IL_0003:  newobj     instance void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.DeadlockDetectorOptions::.ctor(bool,\r\n" +
            "                                                                                                                          bool,\r\n" +
            "                                                                                                                          bool)\r\n" +
            "    IL_0008:  stsfld     class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.DeadlockDetectorOptions _NAMESPACE_PLACEHOLDER_.Wellavan_Afterburner_DeadlockDetectorOptions::DeadlockDetectorOptions\r\n" +
            "    IL_000d:  ret\r\n" +
            "  } // end of method Wellavan_Afterburner_DeadlockDetectorOptions::.cctor\r\n" +
            "\r\n" +
            "} // end of class _NAMESPACE_PLACEHOLDER_.Wellavan_Afterburner_DeadlockDetectorOptions")]
        public string DeadlockDetectorOptionsIL {
            get {
                return ((string)(this["DeadlockDetectorOptionsIL"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool DeadlockDetectionOptimized {
            get {
                return ((bool)(this["DeadlockDetectionOptimized"]));
            }
            set {
                this["DeadlockDetectionOptimized"] = value;
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("^\\s*\\.method[^\\{]+abstract[^\\{]+\\{\\s+\\} // end of method")]
        public string AbstractMethodRegex {
            get {
                return ((string)(this["AbstractMethodRegex"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("\r\n" +
            "  .method family hidebysig virtual instance void\r\n" +
            "          Finalize() cil managed\r\n" +
            "  {\r\n" +
            "    .maxstack  1\r\n" +
            "    .try\r\n" +
            "    {\r\n" +
            "      IL_0000:  ldarg.0\r\n" +
            "      IL_0001:  ldfld      class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitor _CLASS_REFERENCE_PLACEHOLDER__GENERIC_TYPE_ARGS_REFS_PLACEHOLDER_::_disposeCallMonitor\r\n" +
            "      IL_0006:  callvirt   instance void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitor::Undisposed()\r\n" +
            "      IL_000b:  leave.s    IL_0014\r\n" +
            "    }  // end .try\r\n" +
            "    finally\r\n" +
            "    {\r\n" +
            "      IL_000d:  ldarg.0\r\n" +
            "      IL_000e:  call       instance void [mscorlib]System.Object::Finalize()\r\n" +
            "      IL_0013:  endfinally\r\n" +
            "    }  // end handler\r\n" +
            "    IL_0014:  ret\r\n" +
            "  } // end of method _CLASS_REFERENCE_PLACEHOLDER_::Finalize")]
        public string DisposeCallMonitorFinalizeIL {
            get {
                return ((string)(this["DisposeCallMonitorFinalizeIL"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("  .field private initonly class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Run" +
            "time.Features.DisposeMonitoring.DisposeCallMonitorForStruct _disposeCallMonitorFo" +
            "rStruct\r\n")]
        public string DisposeCallMonitorForStructFieldIL {
            get {
                return ((string)(this["DisposeCallMonitorForStructFieldIL"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("    IL_0000:  ldarg.0\r\n" +
            "    IL_0001:  ldfld      class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitorForStruct _CLASS_REFERENCE_PLACEHOLDER__GENERIC_TYPE_ARGS_REFS_PLACEHOLDER_::_disposeCallMonitorForStruct\r\n" +
            "    IL_0006:  brtrue.s   IL_001e\r\n" +
            "    IL_0008:  ldarg.0\r\n" +
            "    IL_0009:  ldarg.0\r\n" +
            "    IL_000a:  ldobj      _CLASS_REFERENCE_PLACEHOLDER__GENERIC_TYPE_ARGS_REFS_PLACEHOLDER_\r\n" +
            "    IL_000f:  box        _CLASS_REFERENCE_PLACEHOLDER__GENERIC_TYPE_ARGS_REFS_PLACEHOLDER_\r\n" +
            "    IL_0014:  newobj     instance void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitorForStruct::.ctor(object)\r\n" +
            "    IL_0019:  stfld      class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitorForStruct _CLASS_REFERENCE_PLACEHOLDER__GENERIC_TYPE_ARGS_REFS_PLACEHOLDER_::_disposeCallMonitorForStruct\r\n" +
            "    IL_001e:  nop\r\n")]
        public string DisposeCallMonitorForStructConstructorIL {
            get {
                return ((string)(this["DisposeCallMonitorForStructConstructorIL"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int DisposeCallMonitorForStructConstructorILLastInstructionSize {
            get {
                return ((int)(this["DisposeCallMonitorForStructConstructorILLastInstructionSize"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int DisposeCallMonitorForStructConstructorILMaxStack {
            get {
                return ((int)(this["DisposeCallMonitorForStructConstructorILMaxStack"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("    IL_0000:  ldarg.0\r\n" +
            "    IL_0001:  ldfld      class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitorForStruct _CLASS_REFERENCE_PLACEHOLDER__GENERIC_TYPE_ARGS_REFS_PLACEHOLDER_::_disposeCallMonitorForStruct\r\n" +
            "    IL_0006:  callvirt   instance void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DisposeMonitoring.DisposeCallMonitorForStruct::Dispose()\r\n")]
        public string DisposeCallMonitorForStructDisposeIL {
            get {
                return ((string)(this["DisposeCallMonitorForStructDisposeIL"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int DisposeCallMonitorForStructDisposeILLastInstructionSize {
            get {
                return ((int)(this["DisposeCallMonitorForStructDisposeILLastInstructionSize"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int DisposeCallMonitorForStructDisposeILMaxStack {
            get {
                return ((int)(this["DisposeCallMonitorForStructDisposeILMaxStack"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("^\\.assembly extern Wellavan\\.Afterburner\\.Runtime")]
        public string AfterburnerRuntimeReferenceRegex {
            get {
                return ((string)(this["AfterburnerRuntimeReferenceRegex"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("    IL_0000:  ldsfld     class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.DeadlockDetectorOptions _NAMESPACE_PLACEHOLDER_.Wellavan_Afterburner_DeadlockDetectorOptions::DeadlockDetectorOptions\r\n" +
            "    IL_0005:  call void [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.DeadlockDetector::Exit(object, class [Wellavan.Afterburner.Runtime]Wellavan.Afterburner.Runtime.Features.DeadlockDetection.DeadlockDetectorOptions)\r\n")]
        public string DeadlockDetectorExitIL {
            get {
                return ((string)(this["DeadlockDetectorExitIL"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int DeadlockDetectorExitILLastInstructionSize {
            get {
                return ((int)(this["DeadlockDetectorExitILLastInstructionSize"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("\\s+IL_[\\dABCDEFabcdef]{4}:  call\\s+instance void _BASE_TYPE_PLACEHOLDER_::\\" +
            ".ctor\\([^\\)]*\\)\\r\\n(\\s+IL_[\\dABCDEFabcdef]{4}:  nop\\r\\n)?")]
        public string BaseCtorCallRegex {
            get {
                return ((string)(this["BaseCtorCallRegex"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("\\s+IL_[\\dABCDEFabcdef]{4}:  call\\s+instance void _CLASS_REFERENCE_PLACEHOLDER_" +
            "_GENERIC_TYPE_ARGS_REFS_PLACEHOLDER_::\\.ctor\\([^\\)]*\\)\\r\\n(\\s+IL_[\\dABCDEFabc" +
            "def]{4}:  nop\\r\\n)?")]
        public string CtorCallRegex {
            get {
                return ((string)(this["CtorCallRegex"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("IL_0000:")]
        public string FirstAddressRegex {
            get {
                return ((string)(this["FirstAddressRegex"]));
            }
        }
    }
}
