/*
 * Rewrites a compiled assembly in three stages: it disassembles the assembly to IL text,
 * instruments that text with the requested features, and assembles it again over the original
 * file. The input IL is kept as one string with a read cursor, InputILPos, and the result is built
 * in _outputIL. Text before the cursor has already been copied or dropped, and AcceptText copies
 * forward to a target position. Processing runs in a fixed order: the check for earlier
 * instrumentation, assembly references, assembly attributes, every class, added classes, the
 * resource check, and finally a copy of the remaining text. Element objects receive this instance
 * through IReassembler and edit the output through its Insert, Replace, Delete and Append calls.
 */
namespace Wellavan.Afterburner.Reassembler
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Wellavan.Afterburner.Common;
    using Wellavan.Afterburner.Common.FastRegex;
    using Wellavan.Afterburner.Reassembler.Elements;
    using Wellavan.Afterburner.Reassembler.Features;
    using Wellavan.Afterburner.Reassembler.Operations;
    using Wellavan.Afterburner.Reassembler.Properties;

    public class Reassembler : IReassembler
    {
        #region Constants

        /// <summary>
        /// This is the chunk size in characters used when the IL file is larger than this many
        /// bytes. Above that size, the file is read piecewise into a builder that is then reused
        /// for the output.
        /// </summary>
        private const int READING_BUFFER_SIZE = 10000000;

        /// <summary>
        /// Combined with the assembly-definition pattern in ProcessAssemblyIL; if this pattern
        /// matches first, the assembly was already instrumented.
        /// </summary>
        private const string AFTERBURNER_RUNTIME_REFERENCE_REGEX =
            @"^\.assembly extern Wellavan\.Afterburner\.Runtime";

        #endregion

        #region Fields

        private readonly long _targetFramework;

        private readonly bool _inheritFromObject;

        private readonly bool _optimize;

        private readonly long _baseAddress;

        private readonly long _fileAllignment;

        private readonly FrameworkUtilFacade.PlatformTarget _platformTarget;

        private readonly FrameworkUtilFacade.DebugInfo _debugInfo;

        private readonly string _projectPath;

        private readonly string _inputAssemblyFilePath;

        private readonly string _inputILFilePath;

        private readonly string _outputAssemblyFileExtension;

        private readonly string _outputAssemblyFilePath;

        private readonly string _outputILFilePath;

        /// <summary>
        /// Not readonly: ProcessThisAssemblyElement fills this field and _keyContainer from the
        /// assembly's key attributes when the caller passed none.
        /// </summary>
        private string _keyFile;

        private string _keyContainer;

        // to be initialized in ProcessAssemblyIL via ReadResourceFilePath
        private string _resourceFilePath;

        /// <summary>
        /// Created in ReadAssemblyIL, so the IReassembler edit calls require the IL to have been
        /// read first.
        /// </summary>
        private StringBuilder _outputIL;

        #endregion

        #region Construction

        /// <summary>
        /// Minimal form with no project path, key file or key container, AnyCPU and no debug info,
        /// so a relative key-file attribute is made absolute against the current directory.
        /// </summary>
        public Reassembler(string assemblyPath, IUserOutput userOutput)
            : this(null, assemblyPath, FrameworkUtilFacade.DEFAULT_TARGET_FRAMEWORK, true, false, FrameworkUtilFacade.DEFAULT_BASE_ADDRESS, FrameworkUtilFacade.DEFAULT_FILE_ALLIGNMENT, FrameworkUtilFacade.PlatformTarget.AnyCPU, FrameworkUtilFacade.DebugInfo.none, null, null, userOutput)
        {
        }

        public Reassembler(string projectPath, 
                           string assemblyPath, 
                           long targetFramework, 
                           bool inheritFromObject, 
                           bool optimize, 
                           long baseAddress, 
                           long fileAllignment, 
                           FrameworkUtilFacade.PlatformTarget platformTarget, 
                           FrameworkUtilFacade.DebugInfo debugInfo, 
                           string keyFile, 
                           string keyContainer,
                           IUserOutput userOutput)
        {
            _targetFramework = targetFramework;
            _inheritFromObject = inheritFromObject;
            _optimize = optimize;
            _baseAddress = baseAddress;
            _fileAllignment = fileAllignment;
            _platformTarget = platformTarget;
            _debugInfo = debugInfo;
            _keyFile = keyFile;
            _keyContainer = keyContainer;
            UserOutput = userOutput;

            _projectPath = projectPath;
            _inputAssemblyFilePath = assemblyPath;
            // Example: App.dll gives App.il and the output extension dll. The output replaces the
            // input assembly, and the IL file is rewritten in place. The path must have an
            // extension, or Substring(1) on the empty extension throws.
            _inputILFilePath = Path.ChangeExtension(_inputAssemblyFilePath, "il");
            _outputAssemblyFileExtension = Path.GetExtension(_inputAssemblyFilePath).Substring(1);
            _outputAssemblyFilePath = _inputAssemblyFilePath;
            _outputILFilePath = _inputILFilePath;
        }

        #endregion

        #region IReassembler Implementation

        string IReassembler.AssemblyName { get { return Path.GetFileNameWithoutExtension(_inputAssemblyFilePath); } }

        string IReassembler.InputIL { get { return InputIL; } }

        int IReassembler.InputILPos { get { return InputILPos; } }

        IUserOutput IReassembler.UserOutput { get { return UserOutput; } }

        void IReassembler.AcceptText(int inputTargetPos)
        {
            AcceptText(inputTargetPos);
        }

        /// <summary>
        /// Copies input up to the target, then adds text without consuming any input, so the
        /// original text at the target follows the inserted text.
        /// </summary>
        void IReassembler.InsertText(int inputTargetPos, string insertText)
        {
            AcceptText(inputTargetPos);
            _outputIL.Append(insertText);
        }

        /// <summary>
        /// Copies up to the target, emits the replacement and skips inputTargetLength input
        /// characters. Example: with the cursor at 100, target 120 and length 5, input 100 to 119
        /// is copied, then the new text is added, and the cursor ends at 125.
        /// </summary>
        void IReassembler.ReplaceText(int inputTargetPos, int inputTargetLength, string replaceText)
        {
            AcceptText(inputTargetPos);
            _outputIL.Append(replaceText);
            InputILPos += inputTargetLength;
        }

        /// <summary>
        /// Drops length characters from the current cursor without copying anything before them.
        /// </summary>
        void IReassembler.DeleteText(int length)
        {
            InputILPos += length;
        }

        void IReassembler.DeleteText(int inputTargetPos, int length)
        {
            AcceptText(inputTargetPos);
            InputILPos += length;
        }

        /// <summary>
        /// Adds output only; the input cursor does not move.
        /// </summary>
        void IReassembler.AppendText(string appendText)
        {
            _outputIL.Append(appendText);
        }

        /// <summary>
        /// Serves as the bookmark for ReplaceAtOutputPosition: the output offset where the next
        /// appended text will start.
        /// </summary>
        int IReassembler.CurrentOutputPosition { get { return _outputIL.Length; } }

        /// <summary>
        /// Patches text that was already emitted at a bookmark. With differing lengths, the range
        /// of oldText.Length characters at the bookmark is replaced only if it equals oldText. With
        /// equal lengths, each character is swapped in place only where the output character equals
        /// the one in oldText, so the output length stays the same.
        /// </summary>
        void IReassembler.ReplaceAtOutputPosition(string oldText, string newText, int outputBookmark)
        {
            if (oldText.Length != newText.Length)
            {
                _outputIL.Replace(oldText, newText, outputBookmark, oldText.Length);
            }
            else
            {
                for (int i = 0; i < oldText.Length; ++i)
                {
                    _outputIL.Replace(oldText[i], newText[i], outputBookmark + i, 1);
                }
            }
        }

        #endregion

        private string InputIL
        {
            get;
            set;
        }

        private int InputILPos
        {
            get;
            set;
        }

        private IUserOutput UserOutput
        {
            get;
            set;
        }

        /// <summary>
        /// Copies input from the cursor up to, but not including, inputTargetPos and moves the
        /// cursor there. A target at or behind the cursor does nothing, so this method never moves
        /// the cursor back. Example: with the cursor at 100, target 150 appends characters 100 to
        /// 149.
        /// </summary>
        private void AcceptText(int inputTargetPos)
        {
            if (inputTargetPos > InputILPos)
            {
                _outputIL.Append(InputIL, InputILPos, inputTargetPos - InputILPos);
                InputILPos = inputTargetPos;
            }
        }

        #region ApplyFeatures members

        private static readonly Regex _resourceFileNameRegex = new Regex(Settings.Default.ResourceFileNameRegex,
                RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        /// <summary>
        /// Finds, in one pass, the earliest key-file, key-name or delay-sign attribute, or else the
        /// first class start, which ends the attribute scan.
        /// </summary>
        private readonly Regex _keyFileOrKeyNameOrDelaySignOrClassStartCombo =
            new Regex("(?<KeyFileGroup>AssemblyKeyFileAttribute" + Settings.Default.AssemblyAttributeTextRegex + ")" +
                    "|(?<KeyNameGroup>AssemblyKeyNameAttribute" + Settings.Default.AssemblyAttributeTextRegex + ")" +
                    "|(?<DelaySignGroup>AssemblyDelaySignAttribute" + Settings.Default.AssemblyAttributeBoolRegex + ")" +
                    "|(?<ClassStartGroup>" + Settings.Default.ClassStartRegex + ")",
                RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        /// <summary>
        /// Features see every element in the order they were added: dispose monitoring, then
        /// deadlock detection, then threads map.
        /// </summary>
        private readonly List<FeatureBase> _requestedFeatures = new List<FeatureBase>(10);

        /// <summary>
        /// Keeps the last combined element regex between loop steps of ProcessEachClass.
        /// </summary>
        private readonly ElementsRegexManager _elementsRegexManager = new ElementsRegexManager();

        public void ApplyFeatures(ReassemblerFeature requestedFeatures)
        {
            // With no features requested, nothing is disassembled or written.
            if (requestedFeatures == ReassemblerFeature.None)
            {
                return;
            }

            bool monitorSimpleDispose = (requestedFeatures & ReassemblerFeature.DisposeMonitoring) != 0;
            bool deadlockDetection = (requestedFeatures & ReassemblerFeature.DeadlockDetection) != 0;
            bool deadlockPrediction = (requestedFeatures & ReassemblerFeature.DeadlockPrediction) != 0;
            bool threadsMap = (requestedFeatures & ReassemblerFeature.ThreadsMap) != 0;

            if (monitorSimpleDispose)
            {
                _requestedFeatures.Add(new DisposeMonitoringFeature());
            }

            if (deadlockDetection || deadlockPrediction || threadsMap)
            {
                // DOTNET40 is compared against the framework value passed in the constructor;
                // with the short constructor's -1 this is false.
                _requestedFeatures.Add(new DeadlockDetectionFeature(deadlockDetection, deadlockPrediction, threadsMap, DeadlockDetectionStacks, _targetFramework >= FrameworkUtilFacade.DOTNET40));
            }

            // The threads map needs both features, because the deadlock feature was also added
            // above for this flag.
            if (threadsMap)
            {
                _requestedFeatures.Add(new ThreadsMapFeature());
            }

            // Disassembling, reading, rewriting, writing and assembling must run in this order,
            // because the IL file is the handoff between the external tools and this class.
            FrameworkUtilFacade.DisassembleAssembly(_inputAssemblyFilePath, _inputILFilePath, UserOutput);

            ReadAssemblyIL();
            ProcessAssemblyIL();
            WriteAssemblyIL();

            FrameworkUtilFacade.AssembleAssembly(_outputILFilePath,
                _resourceFilePath, _outputAssemblyFilePath, _outputAssemblyFileExtension, _targetFramework, 
                _inheritFromObject, _optimize, _baseAddress, _fileAllignment, _platformTarget, _debugInfo, _keyFile, _keyContainer, UserOutput);
        }

        /// <summary>
        /// Deletes the disassembled IL and any resource file; a failure is logged rather than
        /// thrown.
        /// </summary>
        public void RemoveTempFiles()
        {
            try
            {
                if (_inputILFilePath != null)
                {
                    File.Delete(_inputILFilePath);
                }

                if (_resourceFilePath != null)
                {
                    File.Delete(_resourceFilePath);
                }
            }
            catch (Exception exc)
            {
                CompileTimeLogger.LogException("Failed to delete temp files", exc);
            }
        }

        /// <summary>
        /// Stored in application settings and saved on each set; ApplyFeatures reads it when it
        /// builds the deadlock feature.
        /// </summary>
        public static bool DeadlockDetectionStacks
        {
            get
            {
                return Settings.Default.DeadlockDetectionStacks;
            }

            set
            {
                Settings.Default.DeadlockDetectionStacks = value;
                Settings.Default.Save();
            }
        }

        #region Private Members

        private void ReadAssemblyIL()
        {
            using (var sr = new StreamReader(_inputILFilePath, true))
            {
                // The text is kept in one string indexed by int, so larger files are rejected.
                if (sr.BaseStream.Length > int.MaxValue)
                {
                    throw new Exception("IL file " + _inputILFilePath + " exceeds maximum supported length");
                }

                int len = (int)sr.BaseStream.Length;
                // For a large file, memory is collected first and the file is read in chunks into
                // a builder sized 5% above the byte length; for example, 20,000,000 bytes gives a
                // capacity of 21,000,000. After ToString, the same builder is cleared and reused
                // as the output, keeping that capacity.
                if (len > READING_BUFFER_SIZE)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();

                    var sb = new StringBuilder((int)(len * 1.05));

                    var buffer = new char[READING_BUFFER_SIZE];
                    int readCount;
                    while ((readCount = sr.Read(buffer, 0, READING_BUFFER_SIZE)) > 0)
                    {
                        sb.Append(buffer, 0, readCount);
                    }

                    InputIL = sb.ToString();
                    sb.Length = 0;
                    _outputIL = sb;
                }
                else
                {
                    InputIL = sr.ReadToEnd();
                    // Output capacity is the input byte length plus 5%.
                    _outputIL = new StringBuilder((int)(len * 1.05));
                }
            }

            // Every later step reads from this cursor, and ProcessAssemblyIL starts at the top of
            // the IL.
            InputILPos = 0;
        }

        /// <summary>
        /// Runs after all classes, so the search starts at the cursor left by the class walk. A
        /// match sets the resource path to the IL path with a .res extension, so App.il gives
        /// App.res. No match leaves the path null, and both the assembler and RemoveTempFiles
        /// receive that value.
        /// </summary>
        private void ReadResourceFilePath()
        {
            Match resourceFileNameMatch = _resourceFileNameRegex.Match(InputIL, InputILPos);
            _resourceFilePath = resourceFileNameMatch.Success
                ? Path.ChangeExtension(_inputILFilePath, "res")
                : null;
        }

        private void WriteAssemblyIL()
        {
            // Writes to the same path the IL was read from, replacing the disassembly.
            using (var sw = new StreamWriter(_outputILFilePath))
            {
                sw.Write(_outputIL.ToString());
            }
        }

        private void ProcessAssemblyIL()
        {
            // The alternation finds whichever comes first in the text: a reference to the runtime
            // or the assembly definition.
            var assemblyDefinitionRegex = new Regex("(?<AfterburnerRuntimeReferenceGroup>" +
                                                AFTERBURNER_RUNTIME_REFERENCE_REGEX + ")|(?<AssemblyDefinitionGroup>" +
                                                Settings.Default.AssemblyDefinitionRegex + ")",
                RegexOptions.Multiline | RegexOptions.ECMAScript);

            // The cursor is not advanced here, so reference processing below still starts at
            // position 0.
            Match assemblyDefinitionMatch = assemblyDefinitionRegex.Match(InputIL, InputILPos);
            if (!assemblyDefinitionMatch.Success)
            {
                // Error excerpts carry at most 2000 characters from the cursor.
                throw new ReassemblerException(
                    "No assembly definition was found while looking for reference to Wellavan.Afterburner.Runtime",
                    InputIL.Length - InputILPos >= 2000
                        ? InputIL.Substring(InputILPos, 2000)
                        : InputIL.Substring(InputILPos), 0);
            }

            if (assemblyDefinitionMatch.Groups["AfterburnerRuntimeReferenceGroup"].Success)
            {
                throw new AfterburnerAlreadyAppliedException();
            }

            // Each step moves the cursor forward and relies on the step before it: attributes are
            // searched after the references, and classes after the attributes.
            ProcessAllAssemblyReferencesElement();
            ProcessThisAssemblyElement();
            ProcessEachClass();
            ProcessNewClassesElement();

            ReadResourceFilePath();
            // Copies everything after the last element, so the output ends with the unchanged tail
            // of the input.
            AcceptText(InputIL.Length);
        }

        private void ProcessAllAssemblyReferencesElement()
        {
            // The mscorlib reference marker anchors the references element, and the features add
            // their operations there.
            int mscorlibRefStartIndex = InputIL.IndexOf(Settings.Default.MscorlibAssemblyRefMarker, InputILPos);

            if (mscorlibRefStartIndex == -1)
            {
                throw new ReassemblerException(
                    "No reference to mscorlib was found",
                    InputIL.Length - InputILPos >= 2000
                        ? InputIL.Substring(InputILPos, 2000)
                        : InputIL.Substring(InputILPos), 0);
            }

            var allAssemblyReferencesElement = new AssemblyReferencesElement(this, mscorlibRefStartIndex);

            var operations = new OperationsList();
            try
            {
                // Every requested feature may queue operations, and Apply then performs them
                // through the IReassembler calls. A ReassemblerException passes through unchanged,
                // while any other exception is wrapped with an excerpt from the element start.
                _requestedFeatures.ForEach(f => f.Process(allAssemblyReferencesElement, operations));
                allAssemblyReferencesElement.Apply(operations);
            }
            catch (ReassemblerException)
            {
                throw;
            }
            catch (Exception exc)
            {
                throw new ReassemblerException(exc, allAssemblyReferencesElement, allAssemblyReferencesElement.ElementStartPos);
            }

            // If no operation consumed past the marker start, the marker text is copied unchanged
            // and the cursor moves past it, so later searches start after the marker.
            if (InputILPos <= mscorlibRefStartIndex)
            {
                AcceptText(mscorlibRefStartIndex + Settings.Default.MscorlibAssemblyRefMarker.Length);
            }
        }

        private void ProcessThisAssemblyElement()
        {
            string keyFile = null;
            string keyName = null;

            Match keyFileOrKeyNameOrDelaySignOrClassStartMatch;

            // Scans assembly attributes up to the first class start; each attribute found is
            // copied through to the output unchanged, and only its value is read.
            while (true)
            {
                keyFileOrKeyNameOrDelaySignOrClassStartMatch = _keyFileOrKeyNameOrDelaySignOrClassStartCombo.Match(InputIL, InputILPos);

                if (!keyFileOrKeyNameOrDelaySignOrClassStartMatch.Success)
                {
                    throw new ReassemblerException(
                        "No class start was found while looking for assembly attributes",
                        InputIL.Length - InputILPos >= 5000
                            ? InputIL.Substring(InputILPos, 5000)
                            : InputIL.Substring(InputILPos), 0);
                }

                if (keyFileOrKeyNameOrDelaySignOrClassStartMatch.Groups["KeyFileGroup"].Success)
                {
                    AcceptText(keyFileOrKeyNameOrDelaySignOrClassStartMatch.Index + keyFileOrKeyNameOrDelaySignOrClassStartMatch.Length);
                    keyFile = getText(keyFileOrKeyNameOrDelaySignOrClassStartMatch);
                    string keyFileString = keyFile;
                    try
                    {
                        // A relative key file is resolved against the project path when there is
                        // one, then made absolute. A path error is reported to the user and logged
                        // instead of stopping the run.
                        if (!Path.IsPathRooted(keyFile) && (_projectPath != null))
                        {
                            keyFile = Path.Combine(_projectPath, keyFile);
                        }
                        keyFile = Path.GetFullPath(keyFile);
                    }
                    catch (Exception exc)
                    {
                        string errorMsg = "Assembly \"" + _inputAssemblyFilePath +
                                        "\" has its AssemblyKeyFileAttribute referencing \"" + keyFileString +
                                        "\" which is inaccessible. This attribute is ignored.";
                        UserOutput.WriteLine(errorMsg);
                        CompileTimeLogger.LogException(errorMsg, exc);
                    }
                }
                else if (keyFileOrKeyNameOrDelaySignOrClassStartMatch.Groups["KeyNameGroup"].Success)
                {
                    AcceptText(keyFileOrKeyNameOrDelaySignOrClassStartMatch.Index + keyFileOrKeyNameOrDelaySignOrClassStartMatch.Length);
                    keyName = getText(keyFileOrKeyNameOrDelaySignOrClassStartMatch);
                }
                else if (keyFileOrKeyNameOrDelaySignOrClassStartMatch.Groups["DelaySignGroup"].Success)
                {
                    AcceptText(keyFileOrKeyNameOrDelaySignOrClassStartMatch.Index + keyFileOrKeyNameOrDelaySignOrClassStartMatch.Length);

                    // A true delay-sign attribute ends the method at once, so any key file or key
                    // name found so far is not applied to _keyFile or _keyContainer.
                    if (getBool(keyFileOrKeyNameOrDelaySignOrClassStartMatch))
                    {
                        return;
                    }
                }
                else
                {
                    // The first class start was reached
                    break;
                }
            }

            // Copies up to, but not including, the class start, which ProcessEachClass matches
            // next.
            AcceptText(keyFileOrKeyNameOrDelaySignOrClassStartMatch.Index);

            // Project settings win: an attribute value only fills an empty setting, and a
            // differing value is reported to the user.
            if (!String.IsNullOrEmpty(keyFile))
            {
                if (String.IsNullOrEmpty(_keyFile))
                {
                    _keyFile = keyFile;
                }
                else if (_keyFile != keyFile)
                {
                    UserOutput.WriteLine("Assembly \"" + _inputAssemblyFilePath +
                            "\" has its AssemblyKeyFileAttribute referencing \"" + keyFile + 
                            "\". The corresponding project Signing tab property references different strong name key file: \""
                            + _keyFile + "\". File specified in project Signing tab property will be used.");
                }
            }

            if (!String.IsNullOrEmpty(keyName))
            {
                if (String.IsNullOrEmpty(_keyContainer))
                {
                    _keyContainer = keyName;
                }
                else if (_keyContainer != keyName)
                {
                    UserOutput.WriteLine("Assembly \"" + _inputAssemblyFilePath +
                            "\" has its AssemblyKeyNameAttribute referencing \"" + keyName +
                            "\". The corresponding project Signing tab property references strong name key file residing in a key container with a different name: \""
                            + _keyContainer + "\". Container from project Signing tab property will be used.");
                }
            }
        }

        /// <summary>
        /// Joins every capture of the Text group, removes the first three and the last two
        /// characters, and trims the result. The joined text needs at least five characters, or
        /// Remove throws.
        /// </summary>
        private static string getText(Match match)
        {
            var sb = new StringBuilder();
            foreach (Capture cap in match.Groups["Text"].Captures)
            {
                sb.Append(cap.Value);
            }
            sb.Remove(0, 3);
            sb.Remove(sb.Length - 2, 2);

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Only the first capture counts, and any value other than "0" is true; for example, "1"
        /// gives true.
        /// </summary>
        private static bool getBool(Match match)
        {
            string boolVal = match.Groups["Bool"].Captures[0].Value;

            return boolVal != "0";
        }

        private void ProcessEachClass()
        {
            // Holds the contexts of the classes enclosing the cursor, innermost last; the stack
            // grows on each class start and shrinks on each class end.
            var nestedClassesContexts = new List<ClassElementReassemblerContext>();

            while (true)
            {
                // Checked before each element, so a cancel request stops the walk between
                // elements.
                if (CancelState.Cancel)
                {
                    throw new ThreadInterruptedException();
                }

                IFastRegex currentRegex = _elementsRegexManager.GetNextElementRegex(nestedClassesContexts);
                FastMatch match = currentRegex.Match(InputIL, InputILPos);

                // Running out of matches is the normal end only when no class is still open.
                if (!match.Success)
                {
                    if (nestedClassesContexts.Count != 0)
                    {
                        throw new ReassemblerException("Class end was not found", _inputILFilePath);
                    }

                    break;
                }

                if (match.Groups["ClassStartGroup"].Success)
                {
                    var classElement = new ClassElement(this, match.Index, nestedClassesContexts,
                        match.Groups["ClassName"].Value, match.Groups["GenericTypeArgs"].Value);

                    var context = new ClassElementReassemblerContext(classElement);
                    nestedClassesContexts.Add(context);

                    var operations = new OperationsList();
                    try
                    {
                        // Each feature whose Process call returns true is recorded as interested,
                        // and only those features see this class's fields, methods and new
                        // members.
                        _requestedFeatures.ForEach(f =>
                        {
                            if (f.Process(classElement, operations))
                            {
                                context.AddInterestedFeature(f);
                            }
                        });
                        classElement.Apply(operations);
                    }
                    catch (ReassemblerException)
                    {
                        throw;
                    }
                    catch (Exception exc)
                    {
                        throw new ReassemblerException(exc, classElement, classElement.ElementStartPos);
                    }
                }
                else if (match.Groups["FieldStartGroup"].Success)
                {
                    var fieldsElement = new FieldsElement(this, match.Index,
                                                          nestedClassesContexts[nestedClassesContexts.Count - 1].ClassElement);
                    var operations = new OperationsList();

                    try
                    {
                        nestedClassesContexts[nestedClassesContexts.Count - 1].InterestedFeatures.
                            ForEach(f => f.Process(fieldsElement, operations));
                        fieldsElement.Apply(operations);
                    }
                    catch (ReassemblerException)
                    {
                        throw;
                    }
                    catch (Exception exc)
                    {
                        throw new ReassemblerException(exc, fieldsElement, fieldsElement.ElementStartPos);
                    }

                    // After the first fields match, field starts are no longer searched for in
                    // this class.
                    nestedClassesContexts[nestedClassesContexts.Count - 1].SetSkipFields();
                }
                else if (match.Groups["MethodStartGroup"].Success)
                {
                    string returnType = match.Groups["MethodReturnType"].Value.Trim();

                    // A P/Invoke method is not given to any feature; its header is only copied at
                    // the end of this step.
                    if (!returnType.Contains("pinvokeimpl"))
                    {
                        // Turns out P/Invoke methods break compiler, but all good with native methods

                        var methodElement = new MethodElement(this, match.Index,
                            nestedClassesContexts[nestedClassesContexts.Count - 1].ClassElement,
                            match.Groups["MethodScope"].Value == "static", match.Groups["MethodName"].Value,
                            match.Groups["MethodArguments"].Value, returnType);

                        var operations = new OperationsList();

                        try
                        {
                            nestedClassesContexts[nestedClassesContexts.Count - 1].InterestedFeatures.
                                ForEach(f => f.Process(methodElement, operations));
                            methodElement.Apply(operations);
                        }
                        catch (ReassemblerException)
                        {
                            throw;
                        }
                        catch (Exception exc)
                        {
                            throw new ReassemblerException(exc, methodElement,
                                                        methodElement.ElementStartPos);
                        }
                    }
                }
                else // "ClassEndGroup" 
                {
                    // At a class end, the interested features may add members, and then the class
                    // is removed from the stack.
                    var newMembersElement = new NewMembersElement(this, match.Index,
                                                          nestedClassesContexts[nestedClassesContexts.Count - 1].ClassElement);
                    var operations = new OperationsList();

                    try
                    {
                        nestedClassesContexts[nestedClassesContexts.Count - 1].InterestedFeatures.
                            ForEach(f => f.Process(newMembersElement, operations));
                        newMembersElement.Apply(operations);
                    }
                    catch (ReassemblerException)
                    {
                        throw;
                    }
                    catch (Exception exc)
                    {
                        throw new ReassemblerException(exc, newMembersElement, newMembersElement.ElementStartPos);
                    }

                    nestedClassesContexts.RemoveAt(nestedClassesContexts.Count - 1);
                }

                // If the element did not consume past the match start, the matched text is copied
                // so it is not matched again. Example: a match at 500 of length 30 with the cursor
                // at 480 copies up to 530.
                if (InputILPos <= match.Index)
                {
                    AcceptText(match.Index + match.Length);
                }
            }
        }

        private void ProcessNewClassesElement()
        {
            // Placed at the cursor after the last class end, so every requested feature can add
            // whole classes there.
            var newClassesElement = new NewClassesElement(this, InputILPos);
            var operations = new OperationsList();

            try
            {
                _requestedFeatures.ForEach(f => f.Process(newClassesElement, operations));
                newClassesElement.Apply(operations);
            }
            catch (ReassemblerException)
            {
                throw;
            }
            catch (Exception exc)
            {
                throw new ReassemblerException(exc, newClassesElement, newClassesElement.ElementStartPos);
            }
        }

        #endregion Private Members

        #endregion ApplyFeatures members
    }
}
