/*
 * Rewrites a compiled assembly: it disassembles the assembly to IL text, copies that text into a
 * new buffer while the requested features insert, replace or delete pieces, then reassembles the
 * result over the original file. Input is consumed through one cursor, InputILPos. AcceptText
 * copies untouched input up to a position, and the IReassembler edit methods advance the cursor
 * past removed text, so edits must arrive in ascending input order. ProcessAssemblyIL walks the
 * text as assembly references, then each class with its fields, methods and closing members, then
 * a new-classes point, and lets each feature emit operations per element. A static flag lets
 * another thread cancel a run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Wellavan.Afterburner.Lib.Elements;
using Wellavan.Afterburner.Lib.Features;
using Wellavan.Afterburner.Lib.Properties;

namespace Wellavan.Afterburner.Lib {

	public class Reassembler : IReassembler {

		//
		// Constants
		//
		const int READING_BUFFER_SIZE = 10000000;

		//
		// Constructors
		//
		public Reassembler ( string assemblyPath, IUserOutput userOutput )
			: this(assemblyPath, true, false, -1, -1, FrameworkUtilFacade.PlatformTarget.AnyCPU, FrameworkUtilFacade.DebugInfo.full, userOutput) {
		}

		/// <summary>
		/// Output paths equal the input paths, so the rewritten IL overwrites the disassembly and
		/// the new assembly replaces the original. For C:\a\lib.dll, the IL file is C:\a\lib.il and
		/// the output type is "dll". A path with no extension makes Substring(1) throw.
		/// </summary>
		public Reassembler (
			string assemblyPath,
			bool inheritFromObject,
			bool optimize,
			long baseAddress,
			long fileAllignment,
			FrameworkUtilFacade.PlatformTarget platformTarget,
			FrameworkUtilFacade.DebugInfo debugInfo,
			IUserOutput userOutput
		) {
			_inheritFromObject = inheritFromObject;
			_optimize = optimize;
			_baseAddress = baseAddress;
			_fileAllignment = fileAllignment;
			_platformTarget = platformTarget;
			_debugInfo = debugInfo;
			UserOutput = userOutput;

			_inputAssemblyFilePath = assemblyPath;
			_inputILFilePath = Path.ChangeExtension(_inputAssemblyFilePath, "il");
			_outputAssemblyFileExtension = Path.GetExtension(_inputAssemblyFilePath).Substring(1);
			_outputAssemblyFilePath = _inputAssemblyFilePath;
			_outputILFilePath = _inputILFilePath;
		}

		//
		// Public methods and properties
		//
		public void ApplyFeatures ( ReassemblerFeature requestedFeatures ) {
			// Steps must run in this order, since each reads the file or buffer the previous one
			// produced. Features are appended to an instance list that is never cleared, so a
			// second call on one instance also runs the earlier features.
			try {
				if (requestedFeatures == ReassemblerFeature.None) {
					return;
				}

				// Detection and prediction share one DeadlockDetectionFeature, which is added when
				// either flag is set.
				bool deadlockDetection = (requestedFeatures & ReassemblerFeature.DeadlockDetection) != 0;
				bool deadlockPrediction = (requestedFeatures & ReassemblerFeature.DeadlockPrediction) != 0;
				if ((requestedFeatures & ReassemblerFeature.DisposeMonitoring) != 0) {
					// Features run in the order added here, which is the order every element
					// visits them.
					_requestedFeatures.Add(new DisposeMonitoringFeature());
				}
				if (deadlockDetection || deadlockPrediction) {
					_requestedFeatures.Add(new DeadlockDetectionFeature(deadlockDetection, deadlockPrediction, DeadlockDetectionOptimized));
				}
				if ((requestedFeatures & ReassemblerFeature.ThreadsMap) != 0) {
					_requestedFeatures.Add(new ThreadsMapFeature());
				}

				FrameworkUtilFacade.DisassembleAssembly(_inputAssemblyFilePath, _inputILFilePath, UserOutput);

				ReadAssemblyIL();
				ProcessAssemblyIL();
				WriteAssemblyIL();

				FrameworkUtilFacade.AssembleAssembly(_outputILFilePath, _resourceFilePath, _outputAssemblyFilePath, _outputAssemblyFileExtension, _inheritFromObject, _optimize, _baseAddress, _fileAllignment, _platformTarget, _debugInfo, UserOutput);
			} finally {
				// Runs even on the None return or on failure, and File.Delete does not throw for a
				// missing file. Because the output IL path equals the input IL path, this also
				// removes the rewritten IL.
				RemoveTempFiles();
			}
		}

		public static bool DeadlockDetectionOptimized {
			get {
				// Persisted user setting; the setter saves at once, and ApplyFeatures reads it
				// when creating the deadlock feature.
				return Settings.Default.DeadlockDetectionOptimized;
			}
			set {
				Settings.Default.DeadlockDetectionOptimized = value;
				Settings.Default.Save();
			}
		}

		/// <summary>
		/// Static, so setting it stops every running Reassembler and any tool that
		/// FrameworkUtilFacade is waiting on. Nothing here resets it, so it stays set until
		/// assigned false.
		/// </summary>
		public static bool Cancel {
			get {
				return _cancel == 1;
			}
			set {
				Interlocked.Exchange(ref _cancel, value ? 1 : 0);
			}
		}

		//
		// IReassembler interface
		//
		string IReassembler.InputIL {
			get {
				return InputIL;
			}
		}

		int IReassembler.InputILPos {
			get {
				return InputILPos;
			}
		}

		IUserOutput IReassembler.UserOutput {
			get {
				return UserOutput;
			}
		}

		void IReassembler.AcceptText ( int inputTargetPos ) {
			AcceptText(inputTargetPos);
		}

		/// <summary>
		/// Copies pending input up to the target, then adds new text without consuming any input.
		/// </summary>
		void IReassembler.InsertText ( int inputTargetPos, string insertText ) {
			AcceptText(inputTargetPos);
			_outputIL.Append(insertText);
		}

		/// <summary>
		/// Example: with the cursor at 100, target 120, length 5 and text "x", input 100–119 is
		/// copied, "x" is appended, and the cursor moves to 125.
		/// </summary>
		void IReassembler.ReplaceText ( int inputTargetPos, int inputTargetLength, string replaceText ) {
			AcceptText(inputTargetPos);
			_outputIL.Append(replaceText);
			InputILPos += inputTargetLength;
		}

		/// <summary>
		/// Skips length input characters from the current cursor and copies nothing.
		/// </summary>
		void IReassembler.DeleteText ( int length ) {
			InputILPos += length;
		}

		void IReassembler.DeleteText ( int inputTargetPos, int length ) {
			AcceptText(inputTargetPos);
			InputILPos += length;
		}

		/// <summary>
		/// Adds text at the output end without copying pending input first.
		/// </summary>
		void IReassembler.AppendText ( string appendText ) {
			_outputIL.Append(appendText);
		}

		int IReassembler.CurrentOutputPosition {
			get {
				return _outputIL.Length;
			}
		}

		/// <summary>
		/// Edits already-emitted text starting at a bookmark taken from CurrentOutputPosition. With
		/// unequal lengths, oldText is replaced only if it appears within the oldText.Length
		/// characters at the bookmark. With equal lengths, each position whose character equals
		/// oldText's character at that index is switched individually.
		/// </summary>
		void IReassembler.ReplaceAtOutputPosition ( string oldText, string newText, int outputBookmark ) {
			if (oldText.Length != newText.Length) {
				_outputIL.Replace(oldText, newText, outputBookmark, oldText.Length);
			} else {
				for (int i=0,l=oldText.Length; i<l; i++) {
					_outputIL.Replace(oldText[i], newText[i], outputBookmark + i, 1);
				}
			}
		}

		//
		// Private methods and properties
		//
		string InputIL {
			get;
			set;
		}

		int InputILPos {
			get;
			set;
		}

		IUserOutput UserOutput {
			get;
			set;
		}

		/// <summary>
		/// Targets at or behind the cursor do nothing, so repeated or earlier positions never copy
		/// text twice.
		/// </summary>
		void AcceptText ( int inputTargetPos ) {
			if (inputTargetPos > InputILPos) {
				_outputIL.Append(InputIL, InputILPos, inputTargetPos - InputILPos);
				InputILPos = inputTargetPos;
			}
		}

		/// <summary>
		/// Files over 10,000,000 bytes are read in chunks after a full GC, into one StringBuilder
		/// that is then emptied and reused as the output buffer. Smaller files use ReadToEnd.
		/// Output capacity is 5% above the byte length, e.g. 2,000,000 bytes reserve 2,100,000
		/// chars.
		/// </summary>
		void ReadAssemblyIL () {
			using (StreamReader ilReader = new StreamReader(_inputILFilePath)) {
				// String lengths are int, so longer files are rejected before any buffer is sized.
				if (ilReader.BaseStream.Length > int.MaxValue) {
					throw new Exception("IL file " + _inputILFilePath + " exceeds maximum supported length");
				}

				int dataLen = ( int ) ilReader.BaseStream.Length;
				if (dataLen > READING_BUFFER_SIZE) {
					GC.Collect();
					GC.WaitForPendingFinalizers();

					StringBuilder sb = new StringBuilder(( int ) ( dataLen * 1.05 )); // 5% above the file size
					char[] buffer = new char[READING_BUFFER_SIZE];
					int readCount;
					while ((readCount = ilReader.Read(buffer, 0, READING_BUFFER_SIZE)) > 0) {
						sb.Append(buffer, 0, readCount);
					}

					InputIL = sb.ToString();
					// Clearing Length keeps the capacity, so the large buffer is reused for output
					// without a second allocation.
					sb.Length = 0;
					_outputIL = sb;
				} else {
					InputIL = ilReader.ReadToEnd();
					_outputIL = new StringBuilder(( int ) ( dataLen * 1.05 )); // 5% above the file size
				}
			}
			InputILPos = 0;
		}

		/// <summary>
		/// Searches only from the cursor, so it must run after class processing has moved past
		/// earlier text. A found path is passed to ilasm and later deleted by RemoveTempFiles.
		/// </summary>
		void ReadResourceFilePath () {
			Match match = _resourceFileNameRegex.Match(InputIL, InputILPos);
			_resourceFilePath = match.Success ? match.Groups["FilePath"].Value : null;
		}

		void WriteAssemblyIL () {
			using (StreamWriter outputWriter = new StreamWriter(_outputILFilePath)) {
				outputWriter.Write(_outputIL.ToString());
			}
		}

		void RemoveTempFiles () {
			if (_inputILFilePath != null) {
				File.Delete(_inputILFilePath);
			}
			if (_resourceFilePath != null) {
				File.Delete(_resourceFilePath);
			}
		}

		void ProcessAssemblyIL () {
			// Regex alternation takes whichever matches first: an existing runtime reference
			// aborts with AfterburnerAlreadyAppliedException, and otherwise the assembly
			// definition must be found.
			Regex regex = new Regex(
				"(?<AfterburnerRuntimeReferenceGroup>" + Settings.Default.AfterburnerRuntimeReferenceRegex + ")|"
					+ "(?<AssemblyDefinitionGroup>" + Settings.Default.AssemblyDefinitionRegex + ")",
				RegexOptions.Multiline | RegexOptions.ECMAScript
			);
			Match match = regex.Match(InputIL, InputILPos);
			if (!match.Success) {
				// Includes up to 2000 characters of the remaining input as context.
				throw new ReassemblerException(
					"No assembly definition was found while looking for reference to Wellavan.Afterburner.Runtime",
					InputIL.Length - InputILPos >= 2000 ? InputIL.Substring(InputILPos, 2000) : InputIL.Substring(InputILPos),
					0
				);
			}

			if (match.Groups["AfterburnerRuntimeReferenceGroup"].Success) {
				throw new AfterburnerAlreadyAppliedException();
			}

			// Order matters: each step moves the cursor forward, and later steps search only from
			// the cursor.
			ProcessAllAssemblyReferencesElement();
			ProcessEachClass();
			ProcessNewClassesElement();
			ReadResourceFilePath();

			// Copies everything still behind the end so unmodified trailing IL reaches the output.
			AcceptText(InputIL.Length);
		}

		void ProcessAllAssemblyReferencesElement () {
			int pos = InputIL.IndexOf(Settings.Default.MscorlibAssemblyRefMarker, InputILPos);
			if (pos == -1) {
				throw new ReassemblerException("No reference to mscorlib was found", InputIL.Length - InputILPos >= 2000 ? InputIL.Substring(InputILPos, 2000) : InputIL.Substring(InputILPos), 0);
			}

			// The element starts at the mscorlib marker, and every requested feature may add
			// operations to it.
			AssemblyReferencesElement element = new AssemblyReferencesElement(this, pos);
			List<Operations.OperationBase> operations = new List<Operations.OperationBase>();
			try {
				_requestedFeatures.ForEach(f => f.Process(element, operations));
				element.Apply(operations);
			} catch (ReassemblerException) {
				throw;
			} catch (Exception ex) {
				throw new ReassemblerException(ex, element, element.ElementStartPos);
			}

			// If no operation consumed past the marker, the marker text itself is copied so the
			// class search starts after it.
			if (InputILPos <= pos) {
				AcceptText(pos + Settings.Default.MscorlibAssemblyRefMarker.Length);
			}
		}

		/// <summary>
		/// A stack of class contexts tracks nesting, and the regex manager chooses the next pattern
		/// from it. A class start pushes a context, field and method starts go to the innermost
		/// class, and any other match pops it. Matches running out while classes are still open
		/// throws.
		/// </summary>
		void ProcessEachClass () {
			List<ClassElementReassemblerContext> nestedClassesContexts = new List<ClassElementReassemblerContext>();

			while (true) {
				if (Cancel) {
					throw new ThreadInterruptedException();
				}

				Regex elementRegex = _elementsRegexManager.GetNextElementRegex(nestedClassesContexts);
				Match match = elementRegex.Match(InputIL, InputILPos);
				if (!match.Success) {
					if (nestedClassesContexts.Count == 0) {
						break;
					} else {
						throw new ReassemblerException("Class end was not found", _inputILFilePath);
					}
				}

				if (match.Groups["ClassStartGroup"].Success) {
					ClassElement element = new ClassElement(this, match.Index, nestedClassesContexts, match.Groups["ClassName"].Value, match.Groups["GenericTypeArgs"].Value);
					ClassElementReassemblerContext classContext = new ClassElementReassemblerContext(element);
					nestedClassesContexts.Add(classContext);

					List<Operations.OperationBase> operations = new List<Operations.OperationBase>();
					try {
						// Only features whose Process returns true for the class are consulted for
						// that class's fields, methods and new members.
						_requestedFeatures.ForEach(f => {
							if (f.Process(element, operations)) {
								classContext.AddInterestedFeature(f);
							}
						});
						element.Apply(operations);
					} catch (ReassemblerException) {
						throw;
					} catch (Exception ex) {
						throw new ReassemblerException(ex, element, element.ElementStartPos);
					}
				} else if (match.Groups["FieldStartGroup"].Success) {
					FieldsElement element = new FieldsElement(this, match.Index, nestedClassesContexts[nestedClassesContexts.Count - 1].ClassElement);
					List<Operations.OperationBase> operations = new List<Operations.OperationBase>();
					try {
						nestedClassesContexts[nestedClassesContexts.Count - 1].InterestedFeatures.ForEach(f => f.Process(element, operations));
						element.Apply(operations);
					} catch (ReassemblerException) {
						throw;
					} catch (Exception ex) {
						throw new ReassemblerException(ex, element, element.ElementStartPos);
					}

					nestedClassesContexts[nestedClassesContexts.Count - 1].SetSkipFields();
				} else if (match.Groups["MethodStartGroup"].Success) {
					MethodElement element = new MethodElement(this, match.Index, nestedClassesContexts[nestedClassesContexts.Count - 1].ClassElement, match.Groups["MethodName"].Value, match.Groups["MethodArguments"].Value);
					List<Operations.OperationBase> operations = new List<Operations.OperationBase>();
					try {
						nestedClassesContexts[nestedClassesContexts.Count - 1].InterestedFeatures.ForEach(f => f.Process(element, operations));
						element.Apply(operations);
					} catch (ReassemblerException) {
						throw;
					} catch (Exception ex) {
						throw new ReassemblerException(ex, element, element.ElementStartPos);
					}
				} else {
					NewMembersElement element = new NewMembersElement(this, match.Index, nestedClassesContexts[nestedClassesContexts.Count - 1].ClassElement);
					List<Operations.OperationBase> operations = new List<Operations.OperationBase>();
					try {
						nestedClassesContexts[nestedClassesContexts.Count - 1].InterestedFeatures.ForEach(f => f.Process(element, operations));
						element.Apply(operations);
					} catch (ReassemblerException) {
						throw;
					} catch (Exception ex) {
						throw new ReassemblerException(ex, element, element.ElementStartPos);
					}

					nestedClassesContexts.RemoveAt(nestedClassesContexts.Count - 1);
				}

				// When the operations left the cursor at or before the match, the matched header
				// is copied so the next search starts after it. For a match at 500 of length 40
				// with the cursor at 480, characters 480–539 are copied and the cursor moves to
				// 540.
				if (InputILPos <= match.Index) {
					AcceptText(match.Index + match.Length);
				}
			}
		}

		void ProcessNewClassesElement () {
			// Created at the current cursor, which is past the last class, and given every
			// requested feature rather than per-class ones.
			NewClassesElement element = new NewClassesElement(this, InputILPos);
			List<Operations.OperationBase> operations = new List<Operations.OperationBase>();
			try {
				_requestedFeatures.ForEach(f => f.Process(element, operations));
				element.Apply(operations);
			} catch (ReassemblerException) {
				throw;
			} catch (Exception ex) {
				throw new ReassemblerException(ex, element, element.ElementStartPos);
			}
		}

		//
		// Fields
		//
		static readonly Regex _resourceFileNameRegex = new Regex(
			Settings.Default.ResourceFileNameRegex,
			RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript
		);

		readonly bool _inheritFromObject;
		readonly bool _optimize;
		readonly long _baseAddress;
		readonly long _fileAllignment;
		readonly FrameworkUtilFacade.PlatformTarget _platformTarget;
		readonly FrameworkUtilFacade.DebugInfo _debugInfo;
		readonly string _inputAssemblyFilePath;
		readonly string _inputILFilePath;
		readonly string _outputAssemblyFileExtension;
		readonly string _outputAssemblyFilePath;
		readonly string _outputILFilePath;

		/// <summary>
		/// Filled by ApplyFeatures; every element visits these features in list order.
		/// </summary>
		readonly List<FeatureBase> _requestedFeatures = new List<FeatureBase>(10);
		readonly ElementsRegexManager _elementsRegexManager = new ElementsRegexManager();

		/// <summary>
		/// Shared by all instances; 1 means cancel requested.
		/// </summary>
		static int _cancel;
		string _resourceFilePath;
		/// <summary>
		/// Null until ReadAssemblyIL sizes it.
		/// </summary>
		StringBuilder _outputIL;
	}

}
