/*
 * Rewrites the disassembled IL text of each method so that calls to .NET synchronization
 * primitives go to tracking entry points in a namespace unique to each instance. For every method,
 * Process(MethodElement) asks one FastComboRegex for the earliest hit of any primitive pattern
 * after the current position, picks a handler by the named group that succeeded, and resumes from
 * the position that handler returns. Monitor Enter, TryEnter and Exit go to a per-method
 * MonitorProcessor, and the other calls become replacements held aside until the method-end
 * pattern is hit. A MonitorMisuseException restarts that method's scan. Process(NewClassesElement)
 * later emits the options class with the same namespace.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Wellavan.Afterburner.Common.FastRegex;
using Wellavan.Afterburner.Reassembler.Elements;
using Wellavan.Afterburner.Reassembler.Operations;

namespace Wellavan.Afterburner.Reassembler.Features
{
    /// <summary>
    /// A feature which controls the instrumentation which tracks the critial sections
    /// </summary>
    internal class DeadlockDetectionFeature : FeatureBase
    {
        #region Constants

        /// <summary>
        /// Size in bytes of the call, callvirt or newobj being replaced: a one-byte opcode plus a
        /// four-byte metadata token. Every handler below passes this same value, so any matched
        /// instruction with a different encoding would need its own size.
        /// </summary>
        private const int METHOD_CALL_IL_LAST_INSTRUCTION_SIZE = 5;

        /// <summary>
        /// Matches one Monitor::Enter call together with what surrounds it. An optional dup/stloc
        /// pair before it is captured as Duplication and TempLockObjectRef. An optional ldloca of
        /// the lockTaken flag is captured as LockTakenVarName. The optional bool&amp; parameter is
        /// captured as LockTakenArg. An optional nop and the opening of a following .try block are
        /// captured as FollowedByTry. The hex digits are spelled out because ECMAScript mode is
        /// used throughout. The pattern expects CRLF line endings, so input with bare LF lines will
        /// not match.
        /// </summary>
        private const string MONITOR_ENTER_REGEX_TEXT = "^(?<Duplication>\\s+IL_[\\dABCDEFabcdef]{4}:  dup\\r\\n\\s+IL_[\\dABCDEFabcdef]{4}:  stloc(?<TempLockObjectRef>.+)\\r\\n)?(?:\\s+IL_[\\dABCDEFabcdef]{4}:  ldloca(?:\\.s)?\\s+(?<LockTakenVarName>'.+')\\r\\n)?(?<MonitorEnter>\\s+IL_[\\dABCDEFabcdef]{4}:  call\\s+void \\[mscorlib\\]System\\.Threading\\.Monitor::Enter\\((?<Arguments>object(?<LockTakenArg>,\\s+bool&)?)\\)\\r\\n)(?:\\s+IL_[\\dABCDEFabcdef]{4}:  nop\\r\\n)?(?<FollowedByTry>(?:\\s+\\.line \\d+,\\d+ : \\d+,\\d+ '.*'\\r\\n)?\\s+\\.try\\r\\n\\s+{\\r\\n(?:\\s+IL_[\\dABCDEFabcdef]{4}:  nop\\r\\n)?)?";
        /// <summary>
        /// Matches one Monitor::Exit call. When it sits at the end of a finally handler, the
        /// trailing endfinally, the "} // end handler" line and an optional nop are captured as
        /// FollowedByEndfinally. The .line and nop lines between them are optional because they are
        /// present only in some disassemblies. As with the Enter pattern, every line must end in
        /// CRLF.
        /// </summary>
        private const string MONITOR_EXIT_REGEX_TEXT = "^(?<MonitorExit>\\s+IL_[\\dABCDEFabcdef]{4}:  call\\s+void \\[mscorlib\\]System\\.Threading\\.Monitor::Exit\\((?<Arguments>object)\\)\\r\\n)(\\s+IL_[\\dABCDEFabcdef]{4}:  nop)?(\\s+\\.line \\d+,\\d+ : \\d+,\\d+ '.*'\\r\\n)?(\\s+IL_[\\dABCDEFabcdef]{4}:  nop\\r\\n)?(?<FollowedByEndfinally>\\s+IL_[\\dABCDEFabcdef]{4}:  endfinally\\r\\n(\\s+\\.line \\d+,\\d+ : \\d+,\\d+ '.*'\\r\\n)?\\s+\\}  // end handler\\r\\n(\\s+IL_[\\dABCDEFabcdef]{4}:  nop\\r\\n)?)?";

        /// <summary>
        /// Hints are plain text that the combined matcher finds with string.IndexOf before any
        /// regex runs, and a regex is tried only in a window around a place where its hint occurs.
        /// Each hint must therefore appear literally inside every call text its regex is meant to
        /// match, or that regex is never tried. A hint that also occurs in other text only costs
        /// extra regex runs there.
        /// </summary>
        private const string MONITOR_ENTER_HINT = "Monitor::Enter";
        /// <summary>
        /// The Enter hint does not occur inside this text, because "Try" sits between "::" and
        /// "Enter". TryEnter sites are therefore reached only through this hint and its own regex.
        /// </summary>
        private const string MONITOR_TRY_ENTER_HINT = "Monitor::TryEnter";
        /// <summary>
        /// Found at every Exit call. The Exit regex then shows, through what it captures after the
        /// call line, whether the call closes a finally handler.
        /// </summary>
        private const string MONITOR_EXIT_HINT = "Monitor::Exit";
        /// <summary>
        /// The Wait regex expects a bool return, and the replacement in MONITOR_WAIT_IL is declared
        /// with bool as well, so the two agree.
        /// </summary>
        private const string MONITOR_WAIT_HINT = "Monitor::Wait";
        /// <summary>
        /// This text also occurs inside every PulseAll call, so the Pulse regex is tried at
        /// PulseAll sites too. Keeping the two apart is left to the patterns built from their call
        /// texts.
        /// </summary>
        private const string MONITOR_PULSE_HINT = "Monitor::Pulse";
        /// <summary>
        /// Longer than the Pulse hint, so the IndexOf search for it finds only PulseAll calls and
        /// never plain Pulse ones.
        /// </summary>
        private const string MONITOR_PULSE_ALL_HINT = "Monitor::PulseAll";
        /// <summary>
        /// Instance-call hint. Its regex uses callvirt, and its replacement takes the WaitHandle
        /// receiver as an explicit first parameter.
        /// </summary>
        private const string WAIT_HANDLE_WAIT_ONE_HINT = "WaitHandle::WaitOne";
        /// <summary>
        /// WaitAll, WaitAny and SignalAndWait are static calls, so their regexes use call rather
        /// than callvirt and their replacements name no receiver.
        /// </summary>
        private const string WAIT_HANDLE_WAIT_ALL_HINT = "WaitHandle::WaitAll";
        /// <summary>
        /// WaitAny returns an index rather than a flag, which is why its regex and its replacement
        /// both use int32.
        /// </summary>
        private const string WAIT_HANDLE_WAIT_ANY_HINT = "WaitHandle::WaitAny";
        /// <summary>
        /// Static like WaitAll. The regex built for this hint expects a bool return.
        /// </summary>
        private const string WAIT_HANDLE_SIGNAL_AND_WAIT_HINT = "WaitHandle::SignalAndWait";
        /// <summary>
        /// The dot in ".ctor" is literal here because hints are not regexes, while the matching
        /// regex text escapes it. The constructor hints are added to the matcher only when
        /// detection or the threads map is on.
        /// </summary>
        private const string MUTEX_CTOR_HINT = "Mutex::.ctor";
        /// <summary>
        /// Only a prefix of the method name. The regex paired with it matches Mutex::ReleaseMutex,
        /// and this hint still occurs inside that text.
        /// </summary>
        private const string MUTEX_RELEASE_HINT = "Mutex::Release";
        /// <summary>
        /// The hint carries no assembly name, while the matching regex requires [System] for
        /// Semaphore.
        /// </summary>
        private const string SEMAPHORE_CTOR_HINT = "Semaphore::.ctor";
        /// <summary>
        /// Release on a semaphore returns the previous count, so its regex and replacement use
        /// int32.
        /// </summary>
        private const string SEMAPHORE_RELEASE_HINT = "Semaphore::Release";
        /// <summary>
        /// This hint does not occur inside the AutoResetEvent or ManualResetEvent constructor
        /// texts, since their class names differ before "::". Each of the three constructors
        /// therefore has its own hint and regex.
        /// </summary>
        private const string EVENT_WAIT_HANDLE_CTOR_HINT = "EventWaitHandle::.ctor";
        private const string AUTO_RESET_EVENT_CTOR_HINT = "AutoResetEvent::.ctor";
        /// <summary>
        /// Appended to the hint list last in the constructor, in the same slot as
        /// MANUAL_RESET_EVENT_CTOR_REGEX_TEXT's regex.
        /// </summary>
        private const string MANUAL_RESET_EVENT_CTOR_HINT = "ManualResetEvent::.ctor";
        /// <summary>
        /// Set and Reset are found only where the call text names EventWaitHandle right before
        /// "::". Both regexes expect a bool return.
        /// </summary>
        private const string EVENT_WAIT_HANDLE_SET_HINT = "EventWaitHandle::Set";
        private const string EVENT_WAIT_HANDLE_RESET_HINT = "EventWaitHandle::Reset";
        /// <summary>
        /// Each ReaderWriterLock hint has "::" directly after "Lock". None of them can occur inside
        /// a ReaderWriterLockSlim call, whose class name continues with "Slim".
        /// </summary>
        private const string ACQUIRE_READER_LOCK_HINT = "ReaderWriterLock::AcquireReaderLock";
        private const string RELEASE_READER_LOCK_HINT = "ReaderWriterLock::ReleaseReaderLock";
        private const string ACQUIRE_WRITER_LOCK_HINT = "ReaderWriterLock::AcquireWriterLock";
        private const string RELEASE_WRITER_LOCK_HINT = "ReaderWriterLock::ReleaseWriterLock";
        /// <summary>
        /// UpgradeToWriterLock and ReleaseLock return a LockCookie, which their regexes and
        /// replacements spell as a valuetype.
        /// </summary>
        private const string UPGRADE_TO_WRITER_LOCK_HINT = "ReaderWriterLock::UpgradeToWriterLock";
        private const string DOWNGRADE_FROM_WRITER_LOCK_HINT = "ReaderWriterLock::DowngradeFromWriterLock";
        /// <summary>
        /// None of ReleaseLock, ReleaseReaderLock and ReleaseWriterLock occurs inside another,
        /// because each follows "::" with a different word.
        /// </summary>
        private const string RELEASE_LOCK_HINT = "ReaderWriterLock::ReleaseLock";
        private const string RESTORE_LOCK_HINT = "ReaderWriterLock::RestoreLock";
        /// <summary>
        /// These hints pair with regexes that name [System.Core], and with replacements that are
        /// generic methods over the lock type.
        /// </summary>
        private const string ENTER_READ_LOCK_HINT = "ReaderWriterLockSlim::EnterReadLock";
        /// <summary>
        /// The Try variants return bool, while the plain Enter and Exit variants return void. Hint,
        /// regex and replacement must agree on which is which.
        /// </summary>
        private const string TRY_ENTER_READ_LOCK_HINT = "ReaderWriterLockSlim::TryEnterReadLock";
        private const string EXIT_READ_LOCK_HINT = "ReaderWriterLockSlim::ExitReadLock";
        private const string ENTER_UPGRADEABLE_READ_LOCK_HINT = "ReaderWriterLockSlim::EnterUpgradeableReadLock";
        private const string TRY_ENTER_UPGRADEABLE_READ_LOCK_HINT = "ReaderWriterLockSlim::TryEnterUpgradeableReadLock";
        private const string EXIT_UPGRADEABLE_READ_LOCK_HINT = "ReaderWriterLockSlim::ExitUpgradeableReadLock";
        private const string ENTER_WRITE_LOCK_HINT = "ReaderWriterLockSlim::EnterWriteLock";
        private const string TRY_ENTER_WRITE_LOCK_HINT = "ReaderWriterLockSlim::TryEnterWriteLock";
        private const string EXIT_WRITE_LOCK_HINT = "ReaderWriterLockSlim::ExitWriteLock";
        /// <summary>
        /// Found at both Join overloads. The texts of both hints are equal, so each Join site is
        /// tried by both regexes.
        /// </summary>
        private const string THREAD_JOIN_HINT = "Thread::Join";
        /// <summary>
        /// The text is the same as THREAD_JOIN_HINT because both Join overloads share a method
        /// name. The two are told apart only by their regexes, which differ in return type: void
        /// for the plain call and bool for the timed one.
        /// </summary>
        private const string THREAD_JOIN_TIMED_HINT = "Thread::Join";
        /// <summary>
        /// Literal text that marks where the method-end pattern from settings is tried. The regex
        /// runs from 2500 characters before the hint to 2500 after it, clamped to the search range.
        /// For example, a hint at 12000 with the scan at 11000 gives 11000 to 14500, so the end
        /// pattern must match inside such a window.
        /// </summary>
        private const string METHOD_END_HINT = "} // end of method";

        /// <summary>
        /// Each group name wraps one regex below and is looked up again in Process to choose the
        /// handler. All names must differ from each other and from the groups inside the patterns,
        /// such as Duplication or Arguments.
        /// </summary>
        private const string MONITOR_ENTER_GROUP = "MonitorEnterGroup";
        /// <summary>
        /// The Monitor Enter, TryEnter and Exit groups route to MonitorProcessor. Every other group
        /// except the method end routes to Utils.ProcessMethodCall.
        /// </summary>
        private const string MONITOR_TRY_ENTER_GROUP = "MonitorTryEnterGroup";
        private const string MONITOR_EXIT_GROUP = "MonitorExitGroup";
        private const string MONITOR_WAIT_GROUP = "MonitorWaitGroup";
        private const string MONITOR_PULSE_GROUP = "MonitorPulseGroup";
        private const string MONITOR_PULSE_ALL_GROUP = "MonitorPulseAllGroup";
        private const string WAIT_HANDLE_WAIT_ONE_GROUP = "WaitHandleWaitOneGroup";
        private const string WAIT_HANDLE_WAIT_ALL_GROUP = "WaitHandleWaitAllGroup";
        private const string WAIT_HANDLE_WAIT_ANY_GROUP = "WaitHandleWaitAnyGroup";
        private const string WAIT_HANDLE_SIGNAL_AND_WAIT_GROUP = "WaitHandleSignalAndWaitGroup";
        /// <summary>
        /// Constructor groups are tested in Process only when detection or the threads map is on,
        /// which is the same condition under which their regexes are added.
        /// </summary>
        private const string MUTEX_CTOR_GROUP = "MutexCtorGroup";
        private const string MUTEX_RELEASE_GROUP = "MutexReleaseGroup";
        private const string SEMAPHORE_CTOR_GROUP = "SemaphoreCtorGroup";
        private const string SEMAPHORE_RELEASE_GROUP = "SemaphoreReleaseGroup";
        private const string EVENT_WAIT_HANDLE_CTOR_GROUP = "EventWaitHandleCtorGroup";
        private const string AUTO_RESET_EVENT_CTOR_GROUP = "AutoResetEventCtorGroup";
        private const string MANUAL_RESET_EVENT_CTOR_GROUP = "ManualResetEventCtorGroup";
        private const string EVENT_WAIT_HANDLE_SET_GROUP = "EventWaitHandleSetGroup";
        private const string EVENT_WAIT_HANDLE_RESET_GROUP = "EventWaitHandleResetGroup";
        private const string ACQUIRE_READER_LOCK_GROUP = "AcquireReaderLockGroup";
        private const string RELEASE_READER_LOCK_GROUP = "ReleaseReaderLockGroup";
        private const string ACQUIRE_WRITER_LOCK_GROUP = "AcquireWriterLockGroup";
        private const string RELEASE_WRITER_LOCK_GROUP = "ReleaseWriterLockGroup";
        private const string UPGRADE_TO_WRITER_LOCK_GROUP = "UpgradeToWriterLockGroup";
        private const string DOWNGRADE_FROM_WRITER_LOCK_GROUP = "DowngradeFromWriterLockGroup";
        private const string RELEASE_LOCK_GROUP = "ReleaseLockGroup";
        private const string RESTORE_LOCK_GROUP = "RestoreLockGroup";
        private const string ENTER_READ_LOCK_GROUP = "EnterReadLockGroup";
        private const string TRY_ENTER_READ_LOCK_GROUP = "TryEnterReadLockGroup";
        private const string EXIT_READ_LOCK_GROUP = "ExitReadLockGroup";
        private const string ENTER_UPGRADEABLE_READ_LOCK_GROUP = "EnterUpgradeableReadLockGroup";
        private const string TRY_ENTER_UPGRADEABLE_READ_LOCK_GROUP = "TryEnterUpgradeableReadLockGroup";
        private const string EXIT_UPGRADEABLE_READ_LOCK_GROUP = "ExitUpgradeableReadLockGroup";
        private const string ENTER_WRITE_LOCK_GROUP = "EnterWriteLockGroup";
        private const string TRY_ENTER_WRITE_LOCK_GROUP = "TryEnterWriteLockGroup";
        private const string EXIT_WRITE_LOCK_GROUP = "ExitWriteLockGroup";
        /// <summary>
        /// The two Join groups are what tells the overloads apart in Process, since their hints are
        /// identical.
        /// </summary>
        private const string THREAD_JOIN_GROUP = "ThreadJoinGroup";
        private const string THREAD_JOIN_TIMED_GROUP = "ThreadJoinTimedGroup";
        /// <summary>
        /// Not tested by name in Process. The final else branch takes any match whose group is not
        /// tested before it as the method end.
        /// </summary>
        private const string METHOD_END_GROUP = "MethodEndGroup";

        /// <summary>
        /// Only the call text of each method is given here. Utils.GetRegexText builds the full
        /// pattern around it, so the return type and assembly in brackets must match the
        /// disassembled text exactly. For example, Semaphore is matched in [System] and
        /// ReaderWriterLockSlim in [System.Core], not in [mscorlib].
        /// </summary>
        private static readonly string MONITOR_TRY_ENTER_REGEX_TEXT = Utils.GetRegexText("call\\s+bool \\[mscorlib\\]System\\.Threading\\.Monitor::TryEnter");
        /// <summary>
        /// Monitor::Wait is matched as a static call returning bool, and MONITOR_WAIT_IL keeps that
        /// return type.
        /// </summary>
        private static readonly string MONITOR_WAIT_REGEX_TEXT = Utils.GetRegexText("call\\s+bool \\[mscorlib\\]System\\.Threading\\.Monitor::Wait");
        /// <summary>
        /// Pulse and PulseAll return void, so no value is left on the stack for the instructions
        /// after the call.
        /// </summary>
        private static readonly string MONITOR_PULSE_REGEX_TEXT = Utils.GetRegexText("call\\s+void \\[mscorlib\\]System\\.Threading\\.Monitor::Pulse");
        private static readonly string MONITOR_PULSE_ALL_REGEX_TEXT = Utils.GetRegexText("call\\s+void \\[mscorlib\\]System\\.Threading\\.Monitor::PulseAll");
        /// <summary>
        /// This text matches only the callvirt form of the instance call, with "instance" before
        /// the return type.
        /// </summary>
        private static readonly string WAIT_HANDLE_WAIT_ONE_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance bool \\[mscorlib\\]System\\.Threading\\.WaitHandle::WaitOne");
        /// <summary>
        /// A plain call opcode without "instance", as for every static method matched here.
        /// </summary>
        private static readonly string WAIT_HANDLE_WAIT_ALL_REGEX_TEXT = Utils.GetRegexText("call\\s+bool \\[mscorlib\\]System\\.Threading\\.WaitHandle::WaitAll");
        /// <summary>
        /// The int32 must match the disassembled return type exactly, as for every text passed to
        /// Utils.GetRegexText.
        /// </summary>
        private static readonly string WAIT_HANDLE_WAIT_ANY_REGEX_TEXT = Utils.GetRegexText("call\\s+int32 \\[mscorlib\\]System\\.Threading\\.WaitHandle::WaitAny");
        private static readonly string WAIT_HANDLE_SIGNAL_AND_WAIT_REGEX_TEXT = Utils.GetRegexText("call\\s+bool \\[mscorlib\\]System\\.Threading\\.WaitHandle::SignalAndWait");
        /// <summary>
        /// Constructors appear as newobj with an instance void signature, so this text does not
        /// match an ordinary call to a Mutex method.
        /// </summary>
        private static readonly string MUTEX_CTOR_REGEX_TEXT = Utils.GetRegexText("newobj\\s+instance void \\[mscorlib\\]System\\.Threading\\.Mutex::\\.ctor");
        /// <summary>
        /// Matches ReleaseMutex, whose hint is the shorter MUTEX_RELEASE_HINT.
        /// </summary>
        private static readonly string MUTEX_RELEASE_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance void \\[mscorlib\\]System\\.Threading\\.Mutex::ReleaseMutex");
        /// <summary>
        /// A Semaphore constructor is matched only when its disassembly names [System] as the
        /// declaring assembly.
        /// </summary>
        private static readonly string SEMAPHORE_CTOR_REGEX_TEXT = Utils.GetRegexText("newobj\\s+instance void \\[System\\]System\\.Threading\\.Semaphore::\\.ctor");
        /// <summary>
        /// The int32 return is part of the matched text, and SEMAPHORE_RELEASE_IL declares the same
        /// type.
        /// </summary>
        private static readonly string SEMAPHORE_RELEASE_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance int32 \\[System\\]System\\.Threading\\.Semaphore::Release");
        private static readonly string EVENT_WAIT_HANDLE_CTOR_REGEX_TEXT = Utils.GetRegexText("newobj\\s+instance void \\[mscorlib\\]System\\.Threading\\.EventWaitHandle::\\.ctor");
        /// <summary>
        /// AutoResetEvent and ManualResetEvent constructors each have their own text, separate from
        /// the EventWaitHandle constructor.
        /// </summary>
        private static readonly string AUTO_RESET_EVENT_CTOR_REGEX_TEXT = Utils.GetRegexText("newobj\\s+instance void \\[mscorlib\\]System\\.Threading\\.AutoResetEvent::\\.ctor");
        private static readonly string MANUAL_RESET_EVENT_CTOR_REGEX_TEXT = Utils.GetRegexText("newobj\\s+instance void \\[mscorlib\\]System\\.Threading\\.ManualResetEvent::\\.ctor");
        /// <summary>
        /// Set and Reset return bool in the text matched here.
        /// </summary>
        private static readonly string EVENT_WAIT_HANDLE_SET_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance bool \\[mscorlib\\]System\\.Threading\\.EventWaitHandle::Set");
        private static readonly string EVENT_WAIT_HANDLE_RESET_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance bool \\[mscorlib\\]System\\.Threading\\.EventWaitHandle::Reset");
        /// <summary>
        /// The ReaderWriterLock texts all use callvirt instance and [mscorlib]. Only
        /// UpgradeToWriterLock and ReleaseLock differ, in return type.
        /// </summary>
        private static readonly string ACQUIRE_READER_LOCK_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance void \\[mscorlib\\]System\\.Threading\\.ReaderWriterLock::AcquireReaderLock");
        private static readonly string RELEASE_READER_LOCK_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance void \\[mscorlib\\]System\\.Threading\\.ReaderWriterLock::ReleaseReaderLock");
        private static readonly string ACQUIRE_WRITER_LOCK_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance void \\[mscorlib\\]System\\.Threading\\.ReaderWriterLock::AcquireWriterLock");
        private static readonly string RELEASE_WRITER_LOCK_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance void \\[mscorlib\\]System\\.Threading\\.ReaderWriterLock::ReleaseWriterLock");
        /// <summary>
        /// The return type here has its own bracketed assembly reference, so the text names
        /// [mscorlib] twice before the method name.
        /// </summary>
        private static readonly string UPGRADE_TO_WRITER_LOCK_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance valuetype \\[mscorlib\\]System\\.Threading\\.LockCookie \\[mscorlib\\]System\\.Threading\\.ReaderWriterLock::UpgradeToWriterLock");
        private static readonly string DOWNGRADE_FROM_WRITER_LOCK_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance void \\[mscorlib\\]System\\.Threading\\.ReaderWriterLock::DowngradeFromWriterLock");
        private static readonly string RELEASE_LOCK_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance valuetype \\[mscorlib\\]System\\.Threading\\.LockCookie \\[mscorlib\\]System\\.Threading\\.ReaderWriterLock::ReleaseLock");
        private static readonly string RESTORE_LOCK_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance void \\[mscorlib\\]System\\.Threading\\.ReaderWriterLock::RestoreLock");
        /// <summary>
        /// The ReaderWriterLockSlim texts name [System.Core] as the declaring assembly.
        /// </summary>
        private static readonly string ENTER_READ_LOCK_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance void \\[System\\.Core\\]System\\.Threading\\.ReaderWriterLockSlim::EnterReadLock");
        /// <summary>
        /// Returns bool, unlike EnterReadLock above it.
        /// </summary>
        private static readonly string TRY_ENTER_READ_LOCK_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance bool \\[System\\.Core\\]System\\.Threading\\.ReaderWriterLockSlim::TryEnterReadLock");
        private static readonly string EXIT_READ_LOCK_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance void \\[System\\.Core\\]System\\.Threading\\.ReaderWriterLockSlim::ExitReadLock");
        private static readonly string ENTER_UPGRADEABLE_READ_LOCK_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance void \\[System\\.Core\\]System\\.Threading\\.ReaderWriterLockSlim::EnterUpgradeableReadLock");
        private static readonly string TRY_ENTER_UPGRADEABLE_READ_LOCK_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance bool \\[System\\.Core\\]System\\.Threading\\.ReaderWriterLockSlim::TryEnterUpgradeableReadLock");
        private static readonly string EXIT_UPGRADEABLE_READ_LOCK_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance void \\[System\\.Core\\]System\\.Threading\\.ReaderWriterLockSlim::ExitUpgradeableReadLock");
        private static readonly string ENTER_WRITE_LOCK_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance void \\[System\\.Core\\]System\\.Threading\\.ReaderWriterLockSlim::EnterWriteLock");
        private static readonly string TRY_ENTER_WRITE_LOCK_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance bool \\[System\\.Core\\]System\\.Threading\\.ReaderWriterLockSlim::TryEnterWriteLock");
        private static readonly string EXIT_WRITE_LOCK_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance void \\[System\\.Core\\]System\\.Threading\\.ReaderWriterLockSlim::ExitWriteLock");
        /// <summary>
        /// The void return type keeps this from matching the timed overload below, which returns
        /// bool.
        /// </summary>
        private static readonly string THREAD_JOIN_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance void \\[mscorlib\\]System\\.Threading\\.Thread::Join");
        /// <summary>
        /// Differs from THREAD_JOIN_REGEX_TEXT only in the bool return type, which keeps the two
        /// patterns from matching the same call.
        /// </summary>
        private static readonly string THREAD_JOIN_TIMED_REGEX_TEXT = Utils.GetRegexText("callvirt\\s+instance bool \\[mscorlib\\]System\\.Threading\\.Thread::Join");
        /// <summary>
        /// The method-end pattern comes from settings rather than a constant. It must keep matching
        /// the end of every method, or Process throws "Unable to find the method end".
        /// </summary>
        private static readonly string METHOD_END_REGEX_TEXT = Properties.Settings.Default.MethodEndRegex;

        /// <summary>
        /// Replacement call texts for the tracking entry points. The return types given here match
        /// the originals they replace, for example int32 for WaitAny and Semaphore.Release, and a
        /// LockCookie for UpgradeToWriterLock and ReleaseLock. This way the instructions that
        /// follow still see the same value on the stack.
        /// </summary>
        private static readonly string MONITOR_WAIT_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("bool", "MonitorWait(");
        /// <summary>
        /// Static calls get a replacement text that ends right after the opening parenthesis, with
        /// no receiver type. The handlers that use these texts pass prepandDelimiter false.
        /// </summary>
        private static readonly string MONITOR_PULSE_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("void", "MonitorPulse(");
        private static readonly string MONITOR_PULSE_ALL_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("void", "MonitorPulseAll(");
        /// <summary>
        /// Instance calls get a replacement whose parameter list begins with the receiver's class,
        /// so the object the original callvirt used becomes the first argument. Every handler using
        /// such a text passes prepandDelimiter true and argumentsCount -1.
        /// </summary>
        private static readonly string WAIT_HANDLE_WAIT_ONE_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("bool", "WaitHandleWaitOne(class [mscorlib]System.Threading.WaitHandle");
        private static readonly string WAIT_HANDLE_WAIT_ALL_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("bool", "WaitHandleWaitAll(");
        /// <summary>
        /// With int32, the index that WaitAny returns stays on the stack for the code after the
        /// call.
        /// </summary>
        private static readonly string WAIT_HANDLE_WAIT_ANY_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("int32", "WaitHandleWaitAny(");
        private static readonly string WAIT_HANDLE_SIGNAL_AND_WAIT_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("bool", "WaitHandleSignalAndWait(");
        /// <summary>
        /// The trailing space after the class name is part of the return-type text passed in; keep
        /// it if this is edited.
        /// </summary>
        private static readonly string MUTEX_CTOR_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("class [mscorlib]System.Threading.Mutex ", "MutexConstructor(");
        /// <summary>
        /// The receiver is typed as the Mutex class, the same class named in the matched call text.
        /// </summary>
        private static readonly string MUTEX_RELEASE_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("void", "MutexRelease(class [mscorlib]System.Threading.Mutex");
        /// <summary>
        /// Returns the Semaphore from [System], the same assembly the Semaphore regex names.
        /// </summary>
        private static readonly string SEMAPHORE_CTOR_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("class [System]System.Threading.Semaphore ", "SemaphoreConstructor(");
        /// <summary>
        /// Returns int32 like the Semaphore Release call it replaces, with the semaphore passed
        /// first.
        /// </summary>
        private static readonly string SEMAPHORE_RELEASE_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("int32", "SemaphoreRelease(class [System]System.Threading.Semaphore");
        /// <summary>
        /// Constructor replacements return the new object. They take the place of newobj and leave
        /// a reference of the same type on the stack.
        /// </summary>
        private static readonly string EVENT_WAIT_HANDLE_CTOR_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("class [mscorlib]System.Threading.EventWaitHandle ", "EventWaitHandleConstructor(");
        private static readonly string AUTO_RESET_EVENT_CTOR_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("class [mscorlib]System.Threading.AutoResetEvent ", "AutoResetEventConstructor(");
        private static readonly string MANUAL_RESET_EVENT_CTOR_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("class [mscorlib]System.Threading.ManualResetEvent ", "ManualResetEventConstructor(");
        /// <summary>
        /// The receiver is typed as EventWaitHandle for both Set and Reset.
        /// </summary>
        private static readonly string EVENT_WAIT_HANDLE_SET_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("bool", "EventWaitHandleSet(class [mscorlib]System.Threading.EventWaitHandle");
        private static readonly string EVENT_WAIT_HANDLE_RESET_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("bool", "EventWaitHandleReset(class [mscorlib]System.Threading.EventWaitHandle");
        /// <summary>
        /// The ReaderWriterLock entries keep the original method names and take the lock as their
        /// first parameter.
        /// </summary>
        private static readonly string ACQUIRE_READER_LOCK_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("void", "AcquireReaderLock(class [mscorlib]System.Threading.ReaderWriterLock");
        private static readonly string RELEASE_READER_LOCK_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("void", "ReleaseReaderLock(class [mscorlib]System.Threading.ReaderWriterLock");
        private static readonly string ACQUIRE_WRITER_LOCK_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("void", "AcquireWriterLock(class [mscorlib]System.Threading.ReaderWriterLock");
        private static readonly string RELEASE_WRITER_LOCK_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("void", "ReleaseWriterLock(class [mscorlib]System.Threading.ReaderWriterLock");
        /// <summary>
        /// Returns the LockCookie the original call would have left on the stack.
        /// </summary>
        private static readonly string UPGRADE_TO_WRITER_LOCK_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("valuetype [mscorlib]System.Threading.LockCookie", "UpgradeToWriterLock(class [mscorlib]System.Threading.ReaderWriterLock");
        private static readonly string DOWNGRADE_FROM_WRITER_LOCK_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("void", "DowngradeFromWriterLock(class [mscorlib]System.Threading.ReaderWriterLock");
        private static readonly string RELEASE_LOCK_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("valuetype [mscorlib]System.Threading.LockCookie", "ReleaseLock(class [mscorlib]System.Threading.ReaderWriterLock");
        private static readonly string RESTORE_LOCK_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("void", "RestoreLock(class [mscorlib]System.Threading.ReaderWriterLock");
        /// <summary>
        /// The ReaderWriterLockSlim entries are generic methods instantiated on the lock type, with
        /// the receiver passed as !!0.
        /// </summary>
        private static readonly string ENTER_READ_LOCK_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("void", "EnterReadLock<class [System.Core]System.Threading.ReaderWriterLockSlim>(!!0");
        /// <summary>
        /// The Try variants return bool, like the original calls they replace.
        /// </summary>
        private static readonly string TRY_ENTER_READ_LOCK_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("bool", "TryEnterReadLock<class [System.Core]System.Threading.ReaderWriterLockSlim>(!!0");
        private static readonly string EXIT_READ_LOCK_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("void", "ExitReadLock<class [System.Core]System.Threading.ReaderWriterLockSlim>(!!0");
        private static readonly string ENTER_UPGRADEABLE_READ_LOCK_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("void", "EnterUpgradeableReadLock<class [System.Core]System.Threading.ReaderWriterLockSlim>(!!0");
        private static readonly string TRY_ENTER_UPGRADEABLE_READ_LOCK_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("bool", "TryEnterUpgradeableReadLock<class [System.Core]System.Threading.ReaderWriterLockSlim>(!!0");
        private static readonly string EXIT_UPGRADEABLE_READ_LOCK_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("void", "ExitUpgradeableReadLock<class [System.Core]System.Threading.ReaderWriterLockSlim>(!!0");
        private static readonly string ENTER_WRITE_LOCK_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("void", "EnterWriteLock<class [System.Core]System.Threading.ReaderWriterLockSlim>(!!0");
        private static readonly string TRY_ENTER_WRITE_LOCK_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("bool", "TryEnterWriteLock<class [System.Core]System.Threading.ReaderWriterLockSlim>(!!0");
        private static readonly string EXIT_WRITE_LOCK_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("void", "ExitWriteLock<class [System.Core]System.Threading.ReaderWriterLockSlim>(!!0");
        /// <summary>
        /// The plain Join replacement returns void, matching THREAD_JOIN_REGEX_TEXT.
        /// </summary>
        private static readonly string THREAD_JOIN_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("void", "ThreadJoin(class [mscorlib]System.Threading.Thread");
        /// <summary>
        /// Same entry point as THREAD_JOIN_IL but declared with a bool return, matching the timed
        /// Join overload.
        /// </summary>
        private static readonly string THREAD_JOIN_TIMED_IL = Utils.GetSyncPrimitiveEntryMethodCallIL("bool", "ThreadJoin(class [mscorlib]System.Threading.Thread");

        /// <summary>
        /// Each pattern is wrapped in a named group, so a combined match can be traced back to the
        /// primitive it hit by checking which group succeeded. Multiline lets the ^ anchors in the
        /// patterns match at the start of each line.
        /// </summary>
        private static readonly Regex _monitorEnterRegex = new Regex("(?<" + MONITOR_ENTER_GROUP + ">" + MONITOR_ENTER_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        /// <summary>
        /// The TryEnter pattern comes from Utils.GetRegexText. Enter and Exit instead use the full
        /// patterns spelled out above, with their extra capture groups.
        /// </summary>
        private static readonly Regex _monitorTryEnterRegex = new Regex("(?<" + MONITOR_TRY_ENTER_GROUP + ">" + MONITOR_TRY_ENTER_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        /// <summary>
        /// Uses the hand-written Exit pattern, whose FollowedByEndfinally group shows whether the
        /// call sits at the end of a finally handler.
        /// </summary>
        private static readonly Regex _monitorExitRegex = new Regex("(?<" + MONITOR_EXIT_GROUP + ">" + MONITOR_EXIT_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        /// <summary>
        /// These regexes are static and built once for the type. Each instance only puts them into
        /// its own lists, so every instance shares the same Regex objects.
        /// </summary>
        private static readonly Regex _monitorWaitRegex = new Regex("(?<" + MONITOR_WAIT_GROUP + ">" + MONITOR_WAIT_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _monitorPulseRegex = new Regex("(?<" + MONITOR_PULSE_GROUP + ">" + MONITOR_PULSE_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _monitorPulseAllRegex = new Regex("(?<" + MONITOR_PULSE_ALL_GROUP + ">" + MONITOR_PULSE_ALL_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _waitHandleWaitOneRegex = new Regex("(?<" + WAIT_HANDLE_WAIT_ONE_GROUP + ">" + WAIT_HANDLE_WAIT_ONE_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _waitHandleWaitAllRegex = new Regex("(?<" + WAIT_HANDLE_WAIT_ALL_GROUP + ">" + WAIT_HANDLE_WAIT_ALL_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _waitHandleWaitAnyRegex = new Regex("(?<" + WAIT_HANDLE_WAIT_ANY_GROUP + ">" + WAIT_HANDLE_WAIT_ANY_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _waitHandleSignalAndWaitRegex = new Regex("(?<" + WAIT_HANDLE_SIGNAL_AND_WAIT_GROUP + ">" + WAIT_HANDLE_SIGNAL_AND_WAIT_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        /// <summary>
        /// Built in every process, but put into the matcher only by instances with detection or the
        /// threads map on.
        /// </summary>
        private static readonly Regex _mutexCtorRegex = new Regex("(?<" + MUTEX_CTOR_GROUP + ">" + MUTEX_CTOR_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _mutexReleaseRegex = new Regex("(?<" + MUTEX_RELEASE_GROUP + ">" + MUTEX_RELEASE_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _semaphoreCtorRegex = new Regex("(?<" + SEMAPHORE_CTOR_GROUP + ">" + SEMAPHORE_CTOR_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _semaphoreReleaseRegex = new Regex("(?<" + SEMAPHORE_RELEASE_GROUP + ">" + SEMAPHORE_RELEASE_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _eventWaitHandleCtorRegex = new Regex("(?<" + EVENT_WAIT_HANDLE_CTOR_GROUP + ">" + EVENT_WAIT_HANDLE_CTOR_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _autoResetEventCtorRegex = new Regex("(?<" + AUTO_RESET_EVENT_CTOR_GROUP + ">" + AUTO_RESET_EVENT_CTOR_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _manualResetEventCtorRegex = new Regex("(?<" + MANUAL_RESET_EVENT_CTOR_GROUP + ">" + MANUAL_RESET_EVENT_CTOR_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _eventWaitHandleSetRegex = new Regex("(?<" + EVENT_WAIT_HANDLE_SET_GROUP + ">" + EVENT_WAIT_HANDLE_SET_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _eventWaitHandleResetRegex = new Regex("(?<" + EVENT_WAIT_HANDLE_RESET_GROUP + ">" + EVENT_WAIT_HANDLE_RESET_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _acquireReaderLockRegex = new Regex("(?<" + ACQUIRE_READER_LOCK_GROUP + ">" + ACQUIRE_READER_LOCK_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _releaseReaderLockRegex = new Regex("(?<" + RELEASE_READER_LOCK_GROUP + ">" + RELEASE_READER_LOCK_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _acquireWriterLockRegex = new Regex("(?<" + ACQUIRE_WRITER_LOCK_GROUP + ">" + ACQUIRE_WRITER_LOCK_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _releaseWriterLockRegex = new Regex("(?<" + RELEASE_WRITER_LOCK_GROUP + ">" + RELEASE_WRITER_LOCK_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _upgradeToWriterLockRegex = new Regex("(?<" + UPGRADE_TO_WRITER_LOCK_GROUP + ">" + UPGRADE_TO_WRITER_LOCK_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _downgradeFromWriterLockRegex = new Regex("(?<" + DOWNGRADE_FROM_WRITER_LOCK_GROUP + ">" + DOWNGRADE_FROM_WRITER_LOCK_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _releaseLockRegex = new Regex("(?<" + RELEASE_LOCK_GROUP + ">" + RELEASE_LOCK_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _restoreLockRegex = new Regex("(?<" + RESTORE_LOCK_GROUP + ">" + RESTORE_LOCK_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _enterReadLockRegex = new Regex("(?<" + ENTER_READ_LOCK_GROUP + ">" + ENTER_READ_LOCK_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _tryEnterReadLockRegex = new Regex("(?<" + TRY_ENTER_READ_LOCK_GROUP + ">" + TRY_ENTER_READ_LOCK_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _exitReadLockRegex = new Regex("(?<" + EXIT_READ_LOCK_GROUP + ">" + EXIT_READ_LOCK_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _enterUpgradeableReadLockRegex = new Regex("(?<" + ENTER_UPGRADEABLE_READ_LOCK_GROUP + ">" + ENTER_UPGRADEABLE_READ_LOCK_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _tryEnterUpgradeableReadLockRegex = new Regex("(?<" + TRY_ENTER_UPGRADEABLE_READ_LOCK_GROUP + ">" + TRY_ENTER_UPGRADEABLE_READ_LOCK_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _exitUpgradeableReadLockRegex = new Regex("(?<" + EXIT_UPGRADEABLE_READ_LOCK_GROUP + ">" + EXIT_UPGRADEABLE_READ_LOCK_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _enterWriteLockRegex = new Regex("(?<" + ENTER_WRITE_LOCK_GROUP + ">" + ENTER_WRITE_LOCK_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _tryEnterWriteLockRegex = new Regex("(?<" + TRY_ENTER_WRITE_LOCK_GROUP + ">" + TRY_ENTER_WRITE_LOCK_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _exitWriteLockRegex = new Regex("(?<" + EXIT_WRITE_LOCK_GROUP + ">" + EXIT_WRITE_LOCK_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _threadJoinRegex = new Regex("(?<" + THREAD_JOIN_GROUP + ">" + THREAD_JOIN_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        private static readonly Regex _threadJoinTimedRegex = new Regex("(?<" + THREAD_JOIN_TIMED_GROUP + ">" + THREAD_JOIN_TIMED_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
        /// <summary>
        /// The settings text sits inside a group, so any top-level alternation in it stays confined
        /// to that group.
        /// </summary>
        private static readonly Regex _methodEndRegex = new Regex("(?<" + METHOD_END_GROUP + ">" + METHOD_END_REGEX_TEXT + ")", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);

        #endregion

        #region Properties

        /// <summary>
        /// Built once in the constructor from _comboRegexes and _comboHints as they stand at that
        /// point. Adding to those lists afterwards has no effect on it.
        /// </summary>
        private readonly FastComboRegex _monitorCombo;

        /// <summary>
        /// Written into the options class as a flag. Together with _threadsMap, it also decides
        /// whether constructor calls are matched and rewritten.
        /// </summary>
        private readonly bool _deadlockDetection;
        /// <summary>
        /// Only written into the options class. Nothing else here reads it.
        /// </summary>
        private readonly bool _deadlockPrediction;
        /// <summary>
        /// Passed to MonitorProcessor and given as computeContext to every non-constructor
        /// replacement. It is written into the options class and, like _deadlockDetection, turns on
        /// constructor matching.
        /// </summary>
        private readonly bool _threadsMap;
        /// <summary>
        /// Only written into the options class.
        /// </summary>
        private readonly bool _deadlockDetectionStacks;
        /// <summary>
        /// Passed to each MonitorProcessor and written into the options class.
        /// </summary>
        private readonly bool _deadlockDetectionOptimized;

        /// <summary>
        /// Passed to every replacement and to MonitorProcessor, and filled into the options class,
        /// so every rewritten call from this instance refers to the one generated class.
        /// </summary>
        private readonly string _afterburnerOptionsNamespace;

        /// <summary>
        /// Holds the patterns that are always active. The constructor appends the constructor
        /// patterns to the end when detection or the threads map is on. The method-end pattern is
        /// included so that every scan stops at the end of the method.
        /// </summary>
        private readonly IList<Regex> _comboRegexes = new List<Regex>
                                                          {
                                                              _monitorEnterRegex,
                                                              _monitorTryEnterRegex,
                                                              _monitorExitRegex,
                                                              _monitorWaitRegex,
                                                              _monitorPulseRegex,
                                                              _monitorPulseAllRegex,

                                                              _waitHandleWaitOneRegex,
                                                              _waitHandleWaitAllRegex,
                                                              _waitHandleWaitAnyRegex,
                                                              _waitHandleSignalAndWaitRegex,

                                                              _mutexReleaseRegex,

                                                              _semaphoreReleaseRegex,

                                                              _eventWaitHandleSetRegex,
                                                              _eventWaitHandleResetRegex,

                                                              _acquireReaderLockRegex,
                                                              _releaseReaderLockRegex,
                                                              _acquireWriterLockRegex,
                                                              _releaseWriterLockRegex,
                                                              _upgradeToWriterLockRegex,
                                                              _downgradeFromWriterLockRegex,
                                                              _releaseLockRegex,
                                                              _restoreLockRegex,

                                                              _enterReadLockRegex,
                                                              _tryEnterReadLockRegex,
                                                              _exitReadLockRegex,
                                                              _enterUpgradeableReadLockRegex,
                                                              _tryEnterUpgradeableReadLockRegex,
                                                              _exitUpgradeableReadLockRegex,
                                                              _enterWriteLockRegex,
                                                              _tryEnterWriteLockRegex,
                                                              _exitWriteLockRegex,

                                                              _threadJoinRegex,
                                                              _threadJoinTimedRegex,

                                                              _methodEndRegex
                                                          };

        /// <summary>
        /// Kept in the same order as _comboRegexes, and the constructor appends to both lists in
        /// step. Any entry added to one list should be added to the other at the same position.
        /// </summary>
        private readonly IList<string> _comboHints = new List<string>
                                                         {
                                                              MONITOR_ENTER_HINT,
                                                              MONITOR_TRY_ENTER_HINT,
                                                              MONITOR_EXIT_HINT,
                                                              MONITOR_WAIT_HINT,
                                                              MONITOR_PULSE_HINT,
                                                              MONITOR_PULSE_ALL_HINT,

                                                              WAIT_HANDLE_WAIT_ONE_HINT,
                                                              WAIT_HANDLE_WAIT_ALL_HINT,
                                                              WAIT_HANDLE_WAIT_ANY_HINT,
                                                              WAIT_HANDLE_SIGNAL_AND_WAIT_HINT,

                                                              MUTEX_RELEASE_HINT,
                                                              
                                                              SEMAPHORE_RELEASE_HINT,

                                                              EVENT_WAIT_HANDLE_SET_HINT,
                                                              EVENT_WAIT_HANDLE_RESET_HINT,

                                                              ACQUIRE_READER_LOCK_HINT,
                                                              RELEASE_READER_LOCK_HINT,
                                                              ACQUIRE_WRITER_LOCK_HINT,
                                                              RELEASE_WRITER_LOCK_HINT,
                                                              UPGRADE_TO_WRITER_LOCK_HINT,
                                                              DOWNGRADE_FROM_WRITER_LOCK_HINT,
                                                              RELEASE_LOCK_HINT,
                                                              RESTORE_LOCK_HINT,

                                                              ENTER_READ_LOCK_HINT,
                                                              TRY_ENTER_READ_LOCK_HINT,
                                                              EXIT_READ_LOCK_HINT,
                                                              ENTER_UPGRADEABLE_READ_LOCK_HINT,
                                                              TRY_ENTER_UPGRADEABLE_READ_LOCK_HINT,
                                                              EXIT_UPGRADEABLE_READ_LOCK_HINT,
                                                              ENTER_WRITE_LOCK_HINT,
                                                              TRY_ENTER_WRITE_LOCK_HINT,
                                                              EXIT_WRITE_LOCK_HINT,

                                                              THREAD_JOIN_HINT,
                                                              THREAD_JOIN_TIMED_HINT,

                                                              METHOD_END_HINT
                                                          };

        /// <summary>
        /// Set by the first method processed. The options class is emitted only once this is true.
        /// </summary>
        private bool _syncPrimitivesTrackerOptionsNeeded;

        #endregion

        #region Constructors

        /// <summary>
        /// Fixes the options for the lifetime of the instance and builds its matcher. The option
        /// fields are readonly, so they cannot change after this.
        /// </summary>
        public DeadlockDetectionFeature(bool deadlockDetection,
                                        bool deadlockPrediction,
                                        bool threadsMap,
                                        bool deadlockDetectionStacks,
                                        bool deadlockDetectionOptimized)
        {
            // These values are read by both Process overloads, and the second one writes each of
            // them into the options class.
            _deadlockDetection = deadlockDetection;
            _deadlockPrediction = deadlockPrediction;
            _threadsMap = threadsMap;
            _deadlockDetectionStacks = deadlockDetectionStacks;
            _deadlockDetectionOptimized = deadlockDetectionOptimized;

            // A namespace unique to this instance for the generated options class. A Guid string
            // may start with a digit and contains hyphens, neither of which is valid in an
            // identifier. The "GUID" prefix and the underscores fix both. For example, a Guid
            // "1a2b…-…" becomes "GUID1a2b…_…".
            _afterburnerOptionsNamespace = "GUID" + Guid.NewGuid().ToString().Replace('-', '_');

            // Constructor calls are matched only when detection or the threads map is on. Process
            // tests the same condition before handling them, so the two checks must be kept in
            // agreement.
            if (_deadlockDetection || _threadsMap)
            {
                // Added after the method-end regex. List order does not decide which call is
                // reported first, because the matcher returns the earliest match in the text.
                _comboRegexes.Add(_mutexCtorRegex);

                _comboRegexes.Add(_semaphoreCtorRegex);

                _comboRegexes.Add(_eventWaitHandleCtorRegex);
                _comboRegexes.Add(_autoResetEventCtorRegex);
                _comboRegexes.Add(_manualResetEventCtorRegex);

                // FastComboRegex pairs regexes[i] with hints[i], so the hints are added in the
                // same order as the regexes just above.
                _comboHints.Add(MUTEX_CTOR_HINT);

                _comboHints.Add(SEMAPHORE_CTOR_HINT);

                _comboHints.Add(EVENT_WAIT_HANDLE_CTOR_HINT);
                _comboHints.Add(AUTO_RESET_EVENT_CTOR_HINT);
                // Both lists now have the same length. The FastComboRegex constructor needs this,
                // because it reads hints by the regex count.
                _comboHints.Add(MANUAL_RESET_EVENT_CTOR_HINT);
            }

            // The numeric arguments are passed through to FastComboRegex as given.
            _monitorCombo = new FastComboRegex(_comboRegexes, _comboHints, 2500, 2500);
        }

        #endregion

        #region Overriden public methods

        /// <summary>
        /// Scans one method from its start and rewrites every matched synchronization call. It
        /// returns true once the method end is reached and throws a ReassemblerException on any
        /// other failure. Monitor Enter, TryEnter and Exit go to MonitorProcessor. Every other call
        /// is replaced in place through Utils.ProcessMethodCall.
        /// </summary>
        public override bool Process(MethodElement methodElement, OperationsList operations)
        {
            // This is set before any matching, so the options class is emitted even if this method
            // turns out to contain no synchronization calls.
            _syncPrimitivesTrackerOptionsNeeded = true;

            // A fresh MonitorProcessor for each method, so Monitor state gathered here is not
            // reused for another method.
            var monitorProcessor = new MonitorProcessor(methodElement, _deadlockDetectionOptimized, _afterburnerOptionsNamespace, _threadsMap);

            // Replacements for calls other than Monitor Enter, TryEnter and Exit are collected
            // here instead of in operations. This keeps them out of the result until the method
            // end is reached, and lets them be thrown away if the scan restarts.
            var sharedResourcesOperations = new OperationsList();

            // An offset into the whole disassembled input, not into the method, and each handler
            // returns an offset in the same terms. Example: with position 3000 and an Exit hint
            // found at 4000, the Exit regex runs over 3000 to 6500. 4000 minus 2500 is clamped up
            // to the position, and the end is 4000 plus 2500.
            var position = methodElement.ElementStartPos;

            // The outer try turns any failure other than a ReassemblerException into one, tagged
            // with this method and the last position reached.
            try
            {
                // The loop exits only through the return at the method end or through an
                // exception.
                while (true)
                {
                    // The inner try catches only Monitor misuse, which is handled by rescanning.
                    // Every other exception leaves the loop.
                    try
                    {
                        // Each handler returns the position to resume from, so the next search
                        // starts after the text that was just consumed.
                        var match = _monitorCombo.Match(methodElement.Reassembler.InputIL, position);

                        // Match is given only a start, so it searches to the end of the whole
                        // input. Reaching here means no pattern at all, not even the method end,
                        // matched after position.
                        if (!match.Success)
                        {
                            // The method-end pattern is part of every scan, so a failed match
                            // means the method end could not be found.
                            throw new ReassemblerException("Unable to find the method end", methodElement, position);
                        }

                        // Each regex names a different group, so this chain picks the branch of
                        // the regex that produced the match. Monitor Enter, TryEnter and Exit are
                        // tested first.
                        if (match.Groups[MONITOR_ENTER_GROUP].Success)
                        {
                            // The returned position lets the next search start after the text this
                            // call consumed. The operations for these calls are obtained later
                            // from ProcessMethodEnd.
                            position = monitorProcessor.ProcessMonitorEnter(match);
                        }
                        else if (match.Groups[MONITOR_TRY_ENTER_GROUP].Success)
                        {
                            // TryEnter is handed to the same processor as Enter and Exit, so one
                            // processor sees every Monitor acquire and release of the method.
                            position = monitorProcessor.ProcessMonitorTryEnter(match);
                        }
                        else if (match.Groups[MONITOR_EXIT_GROUP].Success)
                        {
                            // An Exit match may include the endfinally lines captured in
                            // FollowedByEndfinally, for the processor to inspect.
                            position = monitorProcessor.ProcessMonitorExit(match);
                        }
                        else if (match.Groups[MONITOR_WAIT_GROUP].Success)
                        {
                            // Static call, so no receiver in the replacement, prepandDelimiter is
                            // false and argumentsCount is not passed. targetArgumentIndex is 0,
                            // and computeContext follows the threads-map flag.
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               MONITOR_WAIT_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: false,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0);
                        }
                        else if (match.Groups[MONITOR_PULSE_GROUP].Success)
                        {
                            // Same arguments as Monitor Wait, with the Pulse replacement text.
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               MONITOR_PULSE_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: false,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0);
                        }
                        else if (match.Groups[MONITOR_PULSE_ALL_GROUP].Success)
                        {
                            // Same arguments again, with the PulseAll replacement text.
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               MONITOR_PULSE_ALL_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: false,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0);
                        }
                        else if (match.Groups[WAIT_HANDLE_WAIT_ONE_GROUP].Success)
                        {
                            // The instance-call handlers, such as WaitOne, Release, Set, Reset,
                            // the reader-writer locks and Join, pass prepandDelimiter true
                            // and argumentsCount -1. The static calls above them do not.
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               WAIT_HANDLE_WAIT_ONE_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else if (match.Groups[WAIT_HANDLE_WAIT_ALL_GROUP].Success)
                        {
                            // WaitAll is static, so it is handled like the Monitor calls, without
                            // a receiver in the replacement.
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               WAIT_HANDLE_WAIT_ALL_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: false,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0);
                        }
                        else if (match.Groups[WAIT_HANDLE_WAIT_ANY_GROUP].Success)
                        {
                            // WaitAny keeps its int32 result through the replacement in
                            // WAIT_HANDLE_WAIT_ANY_IL.
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               WAIT_HANDLE_WAIT_ANY_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: false,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0);
                        }
                        else if (match.Groups[WAIT_HANDLE_SIGNAL_AND_WAIT_GROUP].Success)
                        {
                            // SignalAndWait is static as well and uses the same arguments as
                            // WaitAll.
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               WAIT_HANDLE_SIGNAL_AND_WAIT_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: false,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0);
                        }
                        else if ((_deadlockDetection || _threadsMap) && match.Groups[MUTEX_CTOR_GROUP].Success)
                        {
                            // Constructor handlers pass neither computeContext nor
                            // targetArgumentIndex, so both stay at the defaults of
                            // ProcessMethodCall. The flag test in the condition repeats the
                            // constructor's test.
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               MUTEX_CTOR_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: false,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations);
                        }
                        else if (match.Groups[MUTEX_RELEASE_GROUP].Success)
                        {
                            // Instance call, so prepandDelimiter is true and argumentsCount is -1,
                            // as for every handler whose replacement names the receiver.
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               MUTEX_RELEASE_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else if ((_deadlockDetection || _threadsMap) && match.Groups[SEMAPHORE_CTOR_GROUP].Success)
                        {
                            // Guarded by the same flags as the Mutex constructor, since the
                            // Semaphore constructor regex is added only under them.
                            position = Utils.ProcessMethodCall(methodElement, 
                                                               match,
                                                               match.Groups[0],
                                                               SEMAPHORE_CTOR_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: false,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations);
                        }
                        else if (match.Groups[SEMAPHORE_RELEASE_GROUP].Success)
                        {
                            // Release on a semaphore uses the instance-call arguments and keeps
                            // its int32 result.
                            position = Utils.ProcessMethodCall(methodElement, 
                                                               match,
                                                               match.Groups[0],
                                                               SEMAPHORE_RELEASE_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else if ((_deadlockDetection || _threadsMap) && match.Groups[EVENT_WAIT_HANDLE_CTOR_GROUP].Success)
                        {
                            // The three event constructors are tested separately because each has
                            // its own regex, group and replacement.
                            position = Utils.ProcessMethodCall(methodElement, 
                                                               match,
                                                               match.Groups[0],
                                                               EVENT_WAIT_HANDLE_CTOR_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: false,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations);
                        }
                        else if ((_deadlockDetection || _threadsMap) && match.Groups[AUTO_RESET_EVENT_CTOR_GROUP].Success)
                        {
                            // Same arguments as the EventWaitHandle constructor, with the
                            // AutoResetEvent replacement text.
                            position = Utils.ProcessMethodCall(methodElement, 
                                                               match,
                                                               match.Groups[0],
                                                               AUTO_RESET_EVENT_CTOR_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: false,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations);
                        }
                        else if ((_deadlockDetection || _threadsMap) && match.Groups[MANUAL_RESET_EVENT_CTOR_GROUP].Success)
                        {
                            // Same again for ManualResetEvent, which is the last constructor
                            // tested.
                            position = Utils.ProcessMethodCall(methodElement, 
                                                               match,
                                                               match.Groups[0],
                                                               MANUAL_RESET_EVENT_CTOR_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: false,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations);
                        }
                        else if (match.Groups[EVENT_WAIT_HANDLE_SET_GROUP].Success)
                        {
                            // Set and Reset use the instance-call arguments with an
                            // EventWaitHandle receiver.
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               EVENT_WAIT_HANDLE_SET_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else if (match.Groups[EVENT_WAIT_HANDLE_RESET_GROUP].Success)
                        {
                            // Like Set, only the replacement text differs.
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               EVENT_WAIT_HANDLE_RESET_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else if (match.Groups[ACQUIRE_READER_LOCK_GROUP].Success)
                        {
                            // The ReaderWriterLock handlers from here to RestoreLock all pass the
                            // instance-call arguments, and only the replacement text differs.
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               ACQUIRE_READER_LOCK_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else if (match.Groups[RELEASE_READER_LOCK_GROUP].Success)
                        {
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               RELEASE_READER_LOCK_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else if (match.Groups[ACQUIRE_WRITER_LOCK_GROUP].Success)
                        {
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               ACQUIRE_WRITER_LOCK_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else if (match.Groups[RELEASE_WRITER_LOCK_GROUP].Success)
                        {
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               RELEASE_WRITER_LOCK_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else if (match.Groups[UPGRADE_TO_WRITER_LOCK_GROUP].Success)
                        {
                            // The replacement returns the LockCookie, so code that stores the
                            // cookie after this call finds the same value type on the stack.
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               UPGRADE_TO_WRITER_LOCK_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else if (match.Groups[DOWNGRADE_FROM_WRITER_LOCK_GROUP].Success)
                        {
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               DOWNGRADE_FROM_WRITER_LOCK_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else if (match.Groups[RELEASE_LOCK_GROUP].Success)
                        {
                            // ReleaseLock also returns a LockCookie, kept by the replacement's
                            // declared return type.
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               RELEASE_LOCK_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else if (match.Groups[RESTORE_LOCK_GROUP].Success)
                        {
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               RESTORE_LOCK_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else if (match.Groups[ENTER_READ_LOCK_GROUP].Success)
                        {
                            // The ReaderWriterLockSlim handlers call generic replacements that
                            // take the receiver as !!0. Otherwise they use the same arguments as
                            // the ReaderWriterLock ones.
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               ENTER_READ_LOCK_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else if (match.Groups[TRY_ENTER_READ_LOCK_GROUP].Success)
                        {
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               TRY_ENTER_READ_LOCK_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else if (match.Groups[EXIT_READ_LOCK_GROUP].Success)
                        {
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               EXIT_READ_LOCK_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else if (match.Groups[ENTER_UPGRADEABLE_READ_LOCK_GROUP].Success)
                        {
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               ENTER_UPGRADEABLE_READ_LOCK_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else if (match.Groups[TRY_ENTER_UPGRADEABLE_READ_LOCK_GROUP].Success)
                        {
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               TRY_ENTER_UPGRADEABLE_READ_LOCK_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else if (match.Groups[EXIT_UPGRADEABLE_READ_LOCK_GROUP].Success)
                        {
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               EXIT_UPGRADEABLE_READ_LOCK_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else if (match.Groups[ENTER_WRITE_LOCK_GROUP].Success)
                        {
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               ENTER_WRITE_LOCK_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else if (match.Groups[TRY_ENTER_WRITE_LOCK_GROUP].Success)
                        {
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               TRY_ENTER_WRITE_LOCK_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else if (match.Groups[EXIT_WRITE_LOCK_GROUP].Success)
                        {
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               EXIT_WRITE_LOCK_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else if (match.Groups[THREAD_JOIN_GROUP].Success)
                        {
                            // Both Join handlers share the ThreadJoin entry name, and the group
                            // that succeeded chooses the void or the bool form.
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               THREAD_JOIN_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else if (match.Groups[THREAD_JOIN_TIMED_GROUP].Success)
                        {
                            // The bool form keeps the timed overload's result on the stack.
                            position = Utils.ProcessMethodCall(methodElement,
                                                               match,
                                                               match.Groups[0],
                                                               THREAD_JOIN_TIMED_IL,
                                                               METHOD_CALL_IL_LAST_INSTRUCTION_SIZE,
                                                               _afterburnerOptionsNamespace,
                                                               prepandDelimiter: true,
                                                               appendDelimiter: true,
                                                               newOperations: sharedResourcesOperations,
                                                               computeContext: _threadsMap,
                                                               targetArgumentIndex: 0,
                                                               argumentsCount: -1);
                        }
                        else
                        {
                            // At the method end, the Monitor operations go in first and the other
                            // replacements after them.
                            operations.AddRange(monitorProcessor.ProcessMethodEnd());

                            // A retry clears this list, so only the replacements from the last
                            // pass over the method reach the result.
                            operations.AddRange(sharedResourcesOperations);

                            // The replacement calls can need more evaluation stack, so the
                            // method's stack increment is taken from settings.
                            methodElement.MaxStackIncrement = Properties.Settings.Default.SyncPrimitiveEntriesILMaxStack;

                            // The only normal exit, so Process never returns false.
                            return true;
                        }
                    }
                    catch (MonitorProcessor.MonitorMisuseException e)
                    {
                        // The message is shown to the user, and the whole method is scanned again.
                        methodElement.Reassembler.UserOutput.WriteLine(e.Message);

                        // On a retry the processor ignores try/finally blocks. Everything gathered
                        // so far is discarded and the combined matcher is reset so that the second
                        // pass starts from a clean state.
                        monitorProcessor.RestartIgnoringTryFinallyBlocks();

                        // Drops replacements made before the misuse, so the second pass does not
                        // add them twice.
                        sharedResourcesOperations.Clear();

                        // Without this, the matcher would keep the hint positions and matches it
                        // saved past the method start and resume from them, skipping calls before
                        // those positions. Reset sets them to 0, and Match then moves them up to
                        // the start.
                        _monitorCombo.Reset();

                        // The scan restarts from the very beginning of the method, not from where
                        // the misuse was found.
                        position = methodElement.ElementStartPos;
                    }
                }
            }
            catch (ReassemblerException)
            {
                // Rethrown as is, so that its method and position are not wrapped a second time.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is wrapped with the method and the position the scan had
                // reached.
                throw new ReassemblerException(ex, methodElement, position);
            }
        }

        /// <summary>
        /// Adds the options class once, at the start of the new-classes element, but only if at
        /// least one method was processed.
        /// </summary>
        public override bool Process(NewClassesElement newClassesElement, OperationsList operations)
        {
            // True only if Process(MethodElement) ran on this instance before this call. A call
            // made earlier adds nothing.
            if (!_syncPrimitivesTrackerOptionsNeeded)
            {
                // Returns true even when nothing is inserted.
                return true;
            }

            // Each flag is written into the options template as "1" or "0", and the namespace is
            // filled in with the same value that the rewritten calls use.
            var sb = new StringBuilder(Properties.Settings.Default.AfterburnerOptionsIL);

            // Each flag placeholder becomes "1" or "0". StringBuilder.Replace changes every
            // occurrence, so a placeholder used more than once in the template is filled
            // everywhere.
            sb.Replace("_DEADLOCK_DETECTION_ENABLED_PLACEHOLDER_", _deadlockDetection ? "1" : "0");

            // Prediction has no other use in this class than this flag.
            sb.Replace("_DEADLOCK_PREDICTION_ENABLED_PLACEHOLDER_", _deadlockPrediction ? "1" : "0");

            // Written here too, and the threads map also affected matching and the context passed
            // to the replacements.
            sb.Replace("_THREADS_MAP_ENABLED_PLACEHOLDER_", _threadsMap ? "1" : "0");
            
            // Stacks, like prediction, is only written into the template.
            sb.Replace("_DEADLOCK_DETECTION_STACKS_PLACEHOLDER_", _deadlockDetectionStacks ? "1" : "0");

            // The same value was given to each MonitorProcessor.
            sb.Replace("_DEADLOCK_DETECTION_OPTIMIZED_PLACEHOLDER_", _deadlockDetectionOptimized ? "1" : "0");

            // This must be the same namespace that was passed to every ProcessMethodCall, or the
            // rewritten calls will not refer to this class.
            sb.Replace("_NAMESPACE_PLACEHOLDER_", _afterburnerOptionsNamespace);
            
            // Inserted at the start position of the new-classes element, ahead of anything else
            // the element holds.
            operations.Add(new InsertOperation(newClassesElement.ElementStartPos, sb.ToString()));

            // Like the method overload, this one always reports success.
            return true;
        }

        #endregion
    }
}
