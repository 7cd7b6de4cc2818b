/*
 * Instruments the classes of a Java archive with calls to a trace.Log class, which it first adds
 * to the archive from an embedded Log.xml resource. Trace runs a new instance, and Execute walks
 * each accepted class method by method, scanning the bytecode of each method's code node. It
 * injects enter, arg, ret and leave calls around the method body and its returns, monitor
 * instructions, array length reads, field stores and method calls. The Create*Instructions helpers
 * build these sequences from the method's Code stream and rearrange the operand stack so the
 * original values stay where the instrumented instruction expects them. Synchronized instance
 * methods are renamed with a double-underscore prefix and replaced by an unsynchronized wrapper
 * under the old name; with a word list, each logged message string becomes a hexadecimal id, and
 * the Filter decides call by call what is logged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Java;
using Java.Assembler.ASM;
using JavaUtils;
using JavaUtils.Assembler;

namespace JavaUtils.Trace
{
  public class Encoder
  {
    /// <summary>
    /// Each call runs on a new Encoder, so the words field never carries over between runs. The
    /// result is Execute's: false when the archive already holds trace.Log, true after a completed
    /// run; failures come back as exceptions.
    /// </summary>
    public static bool Trace(
      string archiveFile,
      bool logExternal,
      bool logInternal,
      bool logSynchronization,
      bool logValues,
      Filter filter,
      bool useWordList,
      string WordListFile
    )
    {
      return new JavaUtils.Trace.Encoder().Execute(
        archiveFile,
        logExternal,
        logInternal,
        logSynchronization,
        logValues,
        filter,
        useWordList,
        WordListFile
      );
    }

    /// <summary>
    /// Without a word list the message is embedded verbatim. With one, the constant becomes '#'
    /// plus the value words.Add returns for the message, in hexadecimal; a value of 26 yields
    /// "#1A".
    /// </summary>
    private string LogMessage(string message)
    {
      if (words == null)
      {
        return message;
      }

      return "#" + words.Add(message).ToString("X");
    }

    /// <summary>
    /// Maps a Java type to the type used as the value parameter of trace.Log.arg or trace.Log.ret;
    /// null means values of that type are not logged. String and byte[] pass as they are, other
    /// reference types are judged by their unboxed type through a recursive call, the Integer
    /// storage class maps to int and Long to long, while Float, Double and None give null.
    /// </summary>
    private static string DataTypeToArgumentType(string dataType)
    {
      switch (MethodDescriptor.GetStorageClass(dataType))
      {
        case JavaUtils.Assembler.StorageClass.None:
          return null;
        case JavaUtils.Assembler.StorageClass.Reference:
          if (dataType == "java.lang.String")
          {
            return "java.lang.String";
          }
          if (dataType == "byte[]")
          {
            return "byte[]";
          }

          // Example: java.lang.Long unboxes to long, whose Long storage class yields "long", so a
          // boxed Long is logged through the long overload.
          return DataTypeToArgumentType(MethodDescriptor.GetUnBoxedDataType(dataType));
        case JavaUtils.Assembler.StorageClass.Float:
          return null;
        case JavaUtils.Assembler.StorageClass.Integer:
          return "int";
        case JavaUtils.Assembler.StorageClass.Long:
          return "long";
        case JavaUtils.Assembler.StorageClass.Double:
          return null;
        default:
          throw new NotImplementedException();
      }
    }

    /// <summary>
    /// Emits the step that turns a copied boxed value into the primitive the chosen trace.Log
    /// overload takes. When GetUnBoxedDataType gives null or an empty string, an instruction
    /// created with no arguments is returned, so callers can add the result to their sequence
    /// without checking.
    /// </summary>
    private Instruction CreateUnBoxInstruction(Code stream, string boxedDataType)
    {
      string dataType = MethodDescriptor.GetUnBoxedDataType(boxedDataType);

      if (string.IsNullOrEmpty(dataType))
      {
        return stream.CreateInstruction();
      }

      switch (dataType)
      {
        case "int":
          return stream.CreateInstruction(
            "INVOKEVIRTUAL",
            "owner",
            "java.lang.Integer",
            "name",
            "intValue",
            "desc",
            "int ()"
          );
        case "long":
          return stream.CreateInstruction(
            "INVOKEVIRTUAL",
            "owner",
            "java.lang.Long",
            "name",
            "longValue",
            "desc",
            "long ()"
          );
        // Unboxed types other than int and long throw NotImplementedException.
        default:
          throw new NotImplementedException();
      }
    }

    /// <summary>
    /// Chooses what CreateLogEnterInstructions logs after the enter call: nothing, every argument
    /// read from its local variable slot at method start, or only the last argument read from the
    /// top of the operand stack just before a call or field store.
    /// </summary>
    private enum LogValues
    {
      None,
      AllArguments,
      StackArguments
    }

    /// <summary>
    /// The message is used twice: through LogMessage as the string constant passed to
    /// trace.Log.enter, and in raw form parsed as a method descriptor for the argument types when
    /// values are logged. The enter call consumes the string it pushes, so the operand stack is
    /// left as it was found.
    /// </summary>
    private Instruction[] CreateLogEnterInstructions(
      Code stream,
      string message,
      LogValues logValues,
      bool staticMethod
    )
    {
      Instructions result = new Instructions();

      // trace.Log.enter(String);
      result.Add(stream.CreateInstruction(
        "LDC",
        "cst",
        LogMessage(message),
        "desc",
        "java.lang.String"
      ));
      result.Add(stream.CreateInstruction(
        "INVOKESTATIC",
        "owner",
        "trace.Log",
        "name",
        "enter",
        "desc",
        "void (java.lang.String)"
      ));

      MethodDescriptor descriptor;
      int variableId;
      int index;
      StorageClass storageClass;
      string argumentType;
      switch (logValues)
      {
        case LogValues.AllArguments:
          descriptor = new MethodDescriptor(message);

          // Slot 0 of an instance method holds this, so its arguments start at slot 1; those of a
          // static method start at 0.
          if (staticMethod)
          {
            variableId = 0;
          }
          else
          {
            variableId = 1;
          }

          for (index = 0; index < descriptor.Arguments.Length; index++)
          {
            storageClass = MethodDescriptor.GetStorageClass(descriptor.Arguments[index]);
            argumentType = DataTypeToArgumentType(descriptor.Arguments[index]);
            // Arguments whose type maps to null, such as float and double, emit nothing, but their
            // slots are still counted below.
            if (argumentType != null)
            {
              // trace.Log.arg(int, value)
              result.Add(stream.CreateInstruction(
                "LDC",
                "cst",
                index.ToString(),
                "desc",
                "java.lang.Integer"
              ));
              // The load opcode is the prefix from GetInstructionCategory plus LOAD. The stack
              // then holds index, value, and the unbox step leaves the primitive that arg(int,
              // type) expects.
              result.Add(stream.CreateInstruction(
                MethodDescriptor.GetInstructionCategory(storageClass) + "LOAD",
                "var",
                variableId.ToString()
              ));
              result.Add(CreateUnBoxInstruction(stream, descriptor.Arguments[index]));
              result.Add(stream.CreateInstruction(
                "INVOKESTATIC",
                "owner",
                "trace.Log",
                "name",
                "arg",
                "desc",
                string.Format(
                  "void (int, {0})",
                  argumentType
                )
              ));
            }
            // Long and double arguments take two slots. For an instance method (int, long,
            // java.lang.String), the int is loaded from slot 1, the long from slot 2 and the
            // String from slot 4.
            variableId += MethodDescriptor.GetStorageSize(storageClass);
          }
          break;
        case LogValues.StackArguments:
          MethodDescriptor method = new MethodDescriptor(message);
          // Only the last argument is on top of the operand stack, so earlier ones are skipped;
          // the index logged is its position in the descriptor.
          for (index = 0; index < method.Arguments.Length; index++)
          {
            storageClass = MethodDescriptor.GetStorageClass(method.Arguments[index]);
            // only support last one, because method getting created anyway has only 1 argument
            if (index == method.Arguments.Length - 1)
            {
              argumentType = DataTypeToArgumentType(method.Arguments[index]);
              if (argumentType != null)
              {
                // The value is copied rather than consumed, so the original stays for the
                // instruction that follows: DUP for a one-slot type, DUP2 for a two-slot one.
                result.Add(stream.CreateInstruction(
                  GetDupInstruction(method.Arguments[index])
                ));
                result.Add(CreateUnBoxInstruction(stream, method.Arguments[index]));
                result.Add(stream.CreateInstruction(
                  "LDC",
                  "cst",
                  index.ToString(),
                  "desc",
                  "java.lang.Integer"
                ));
                // The logged index must end up below the copied value. For a one-slot value, SWAP
                // turns value, index into index, value. For a long, DUP_X2 turns long, index into
                // index, long, index, and POP drops the top copy, leaving index, long for arg(int,
                // long).
                switch (MethodDescriptor.GetStorageSize(argumentType))
                {
                  case 1:
                    result.Add(stream.CreateInstruction(
                      "SWAP"
                    ));
                    break;
                  case 2:
                    result.Add(stream.CreateInstruction(
                      "DUP_X2"
                    ));
                    result.Add(stream.CreateInstruction(
                      "POP"
                    ));
                    break;
                  default:
                    throw new NotImplementedException();
                }
                result.Add(stream.CreateInstruction(
                  "INVOKESTATIC",
                  "owner",
                  "trace.Log",
                  "name",
                  "arg",
                  "desc",
                  string.Format(
                    "void (int, {0})",
                    argumentType
                  )
                ));
              }
            }
          }
          break;
        case LogValues.None:
          break;
        default:
          throw new NotImplementedException();
      }

      return result.ToArray();
    }

    /// <summary>
    /// Picks the duplicate opcode by slot count: one slot gets DUP, two slots (long, double) get
    /// DUP2, and any other size throws.
    /// </summary>
    private string GetDupInstruction(string dataType)
    {
      switch (MethodDescriptor.GetStorageSize(dataType))
      {
        case 1:
          return "DUP";
        case 2:
          return "DUP2";
        default:
          throw new NotImplementedException();
      }
    }

    /// <summary>
    /// Injected where the value of interest, a method's return value or an instruction's result, is
    /// on top of the stack. With logValues and a return type that maps to an argument type, that
    /// value is duplicated, unboxed and passed to trace.Log.ret before leave is called. Otherwise
    /// only leave(message) is emitted. The message is parsed as a descriptor only when logValues is
    /// set.
    /// </summary>
    private Instruction[] CreateLogLeaveInstructions(
      Code stream,
      string message,
      bool logValues
    )
    {
      // trace.Log.ret(int);

      if (logValues)
      {
        MethodDescriptor descriptor = new MethodDescriptor(message);
        string argumentType = DataTypeToArgumentType(descriptor.DataType);
        if (argumentType != null)
        {
          return new Instruction[]{
            stream.CreateInstruction(
              GetDupInstruction(descriptor.DataType)
            ),
            CreateUnBoxInstruction(stream, descriptor.DataType),
            stream.CreateInstruction(
              "INVOKESTATIC",
              "owner",
              "trace.Log",
              "name",
              "ret",
              "desc",
              string.Format(
                "void ({0})",
                argumentType
              )
            ),
            stream.CreateInstruction(
              "LDC",
              "cst",
              LogMessage(message),
              "desc",
              "java.lang.String"
            ),
            stream.CreateInstruction(
              "INVOKESTATIC",
              "owner",
              "trace.Log",
              "name",
              "leave",
              "desc",
              "void (java.lang.String)"
            )
          };
        }
      }

      // trace.Log.leave(String)
      return new Instruction[]{
        stream.CreateInstruction(
          "LDC",
          "cst",
          LogMessage(message),
          "desc",
          "java.lang.String"
        ),
        stream.CreateInstruction(
          "INVOKESTATIC",
          "owner",
          "trace.Log",
          "name",
          "leave",
          "desc",
          "void (java.lang.String)"
        )
      };
    }

    /// <summary>
    /// Used before a call to wait(long), where the stack holds object, long. DUP2_X1 gives long,
    /// object, long, and POP2 gives long, object. DUP and the LDC let enter(Object, String) consume
    /// a copy of the object plus the message. DUP_X2 then gives object, long, object, and POP
    /// restores object, long for the call.
    /// </summary>
    private Instruction[] CreateLogEnterInstructionsWithThisAndLongOnStack(Code stream, string message)
    {
      // DUP2_X1
      // POP2
      // DUP
      // trace.Log.enter(Object, String);
      // DUP_X2
      // POP

      return new Instruction[]{
        stream.CreateInstruction(
          "DUP2_X1"
        ),
        stream.CreateInstruction(
          "POP2"
        ),
        stream.CreateInstruction(
          "DUP"
        ),
        stream.CreateInstruction(
          "LDC",
          "cst",
          LogMessage(message),
          "desc",
          "java.lang.String"
        ),
        stream.CreateInstruction(
          "INVOKESTATIC",
          "owner",
          "trace.Log",
          "name",
          "enter",
          "desc",
          "void (java.lang.Object, java.lang.String)"
        ),
        stream.CreateInstruction(
          "DUP_X2"
        ),
        stream.CreateInstruction(
          "POP"
        )
      };
    }

    /// <summary>
    /// Expects the object of interest on top of the stack: the monitor object, the receiver of a
    /// call with no arguments, or this in a wrapper. DUP lets enter(Object, String) consume a copy
    /// so the original stays in place.
    /// </summary>
    private Instruction[] CreateLogEnterInstructionsWithThisOnStack(Code stream, string message)
    {
      // DUP
      // trace.Log.enter(Object, String);

      return new Instruction[]{
        stream.CreateInstruction(
          "DUP"
        ),
        stream.CreateInstruction(
          "LDC",
          "cst",
          LogMessage(message),
          "desc",
          "java.lang.String"
        ),
        stream.CreateInstruction(
          "INVOKESTATIC",
          "owner",
          "trace.Log",
          "name",
          "enter",
          "desc",
          "void (java.lang.Object, java.lang.String)"
        )
      };
    }

    /// <summary>
    /// A static synchronized call has no object on the stack, so the owner class name is folded
    /// into the message as "{#owner}" before it goes through LogMessage; an owner a.B turns message
    /// M into "{#a.B}M". Only enter(String) is emitted.
    /// </summary>
    private Instruction[] CreateLogEnterInstructionsWithStaticThis(Code stream, string message, string staticThis)
    {
      return CreateLogEnterInstructions(
        stream,
        "{#" + staticThis + "}" + message,
        LogValues.None,
        true
      );
    }

    /// <summary>
    /// Name given to the renamed body of a synchronized instance method; "run" becomes "__run",
    /// while the wrapper keeps "run".
    /// </summary>
    static private string StubName(string methodName)
    {
      return "__" + methodName;
    }

    /// <summary>
    /// Only synchronized instance methods get a wrapper. Static synchronized methods are logged at
    /// their INVOKESTATIC call sites instead.
    /// </summary>
    static private bool NeedsSynchronizedStub(XRefNode entry)
    {
      if (!entry.IsSynchronized)
      {
        return false;
      }

      if (entry.IsStatic)
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Returns false without instrumenting when the archive already contains trace.Log, and true
    /// once all accepted classes are processed and saved. An exception clears the word list's
    /// Modified flag, makes the archive read-only and is rethrown. Preverify runs on the archive
    /// file only after a successful run on an archive that has a descriptor.
    /// </summary>
    private bool Execute(
      string archiveFile,
      bool logExternal,
      bool logInternal,
      bool logSynchronization,
      bool logValues,
      Filter filter,
      bool useWordList,
      string WordListFile
    )
    {
      Progress.Open();
      Progress.Write("open archive");
      JavaUtils.Assembler.Archive archive = new JavaUtils.Assembler.Archive(
        archiveFile,
        FileMode.Open,
        FileAccess.ReadWrite
      );
      // Preverify is requested at the end only when the archive has a descriptor; a failure clears
      // this.
      bool modified = (archive.Descriptor != null);

      try
      {
        if (useWordList)
        {
          // Created before any instruction is built, since LogMessage consults it for every
          // message constant.
          words = new WordList(Java.Configuration.GetFullPath(WordListFile));
        }

        Progress.Write("Add logging support");
        // An archive that already contains trace.Log is left unchanged: it is set read-only and
        // Execute returns false.
        foreach (JavaUtils.Assembler.ClassFile check in archive.Classes)
        {
          if (check.Name == "trace.Log")
          {
            archive.ReadOnly = true;
            return false;
          }
        }
        // The logging class is added from the embedded Log.xml and saved, then its name is passed
        // to filter.Exclude.
        archive.Classes.AddClass(System.Resources.Assembly.GetResourceText("Log.xml")).Save();
        filter.Exclude("trace.Log");

        // This cross reference tells which classes and methods belong to the archive; the branches
        // below use it to tell internal callees from external ones.
        CrossReference dictionary = Commands.CollectNames(
          archive,
          filter,
          true
        );

        // Without a filter file the filter is not given a dictionary here, and its AcceptsCallTo
        // then accepts every call.
        if (!string.IsNullOrEmpty(filter.FileName))
        {
          Progress.Write("load filter");
          dictionary.LoadTraceStatus(filter.FileName);
          filter.Dictionary = dictionary;
        }

        Progress.Write("sort");
        archive.Classes.Sort();

        // Progress advances once per class, accepted or not, matching this range.
        Progress.SetRange(archive.Classes.Count);
        foreach (JavaUtils.Assembler.ClassFile classFile in archive.Classes)
        {
          Progress.Write("trace " + classFile.Name);
          // Only classes the filter accepts and the cross reference lists as internal are
          // instrumented.
          if (
            filter.Accepts(classFile.Name) &&
            dictionary.FindClass(classFile.Name, XRefNode.Locations.Internal) != null
          )
          {
            Java.Assembler.ASM.ClassFile asmClassFile = classFile.Code;

            List<StubRequest> synchronizedMethods = new List<StubRequest>();

            foreach (XmlNode methodNode in asmClassFile.Root.SelectNodes("class/method"))
            {
              XRefNode source = dictionary.Find(
                classFile.Name,
                methodNode.Attributes["name"].Value,
                methodNode.Attributes["desc"].Value,
                XRefNode.ItemKinds.Method,
                XRefNode.Locations.Internal
              );
              if (source != null)
              {
                // Every later filter decision for this method's body is made with this method as
                // the caller, so SetCaller has to come before the scan.
                filter.SetCaller(source);
                bool stubbedOff = false;

                // The body keeps its code and is renamed to the stub name. A wrapper with the
                // original name, the access text minus synchronized and the same exceptions is
                // added after all methods of the class are scanned.
                if (NeedsSynchronizedStub(source))
                {
                  StubRequest stubRequest = new StubRequest();
                  stubRequest.Method = source;
                  stubRequest.Access = methodNode.Attributes["access"].Value.Replace(
                    "synchronized",
                    ""
                  );
                  stubRequest.Exceptions = new Exceptions(methodNode).ToArray();
                  synchronizedMethods.Add(stubRequest);

                  methodNode.Attributes["name"].Value = StubName(source.ItemName);
                  stubbedOff = true;
                }

                // Built from the cross reference entry, so it carries the original name even when
                // the node was just renamed.
                string methodName = Java.Assembler.ASM.ClassFile.GetMethodDescriptor(
                  source.ClassName,
                  source.ItemName,
                  source.ItemSignature
                );

                Progress.Write("instrumenting " + methodName);
                Code stream = new Code(
                  methodNode.SelectSingleNode("code")
                );

                // !!! Find first code instruction
                int at = 0;
                // A Label stops the skip, so the method's enter lands before the first label or
                // first real instruction.
                while (stream[at].IsMetaInstruction && stream[at].Name != "Label")
                {
                  at++;
                }

                // Method entry is logged for internal tracing, or for a renamed synchronized body
                // when synchronization is traced, and only if the filter lets this method log its
                // own header.
                if (
                  (logInternal || (logSynchronization && stubbedOff)) &&
                  filter.UseHeader()
                )
                {
                  // trace.Log.enter
                  at = stream.InjectBefore(
                    at,
                    CreateLogEnterInstructions(
                      stream,
                      methodName,
                      logValues ? LogValues.AllArguments : LogValues.None,
                      source.IsStatic
                    )
                  );
                }

                // Each branch ends with at++ to step past the instruction it handled and any code
                // injected after it.
                while (at < stream.Count)
                {
                  // Every return opcode name ends in RETURN. The method's ret and leave come
                  // first, then, for a renamed synchronized body, the leave for the synchronize
                  // entry. Both go before the return, so a return value is still on the stack to
                  // copy.
                  if (stream[at].Name.EndsWith("RETURN"))
                  {
                    if (logInternal || (logSynchronization && stubbedOff))
                    {
                      if (filter.UseHeader())
                      {
                        // trace.Log.ret
                        // trace.Log.leave
                        at = stream.InjectBefore(
                          at,
                          CreateLogLeaveInstructions(stream, methodName, logValues)
                        );
                      }
                    }

                    if (stubbedOff)
                    {
                      if (logSynchronization && filter.AcceptsCallTo(Signatures.Synchronize.Id))
                      {
                        // trace.Log.leave(synchronize)
                        at = stream.InjectBefore(
                          at,
                          CreateLogLeaveInstructions(stream, Signatures.Synchronize.Id, false)
                        );
                      }
                    }

                    at++;
                  }
                  else if (stream[at].Name == "MONITORENTER")
                  {
                    // At MONITORENTER the monitor object is on top of the stack, so it is logged
                    // with enter(Object, String) before the lock is taken; MONITOREXIT gets only a
                    // leave before the release.
                    if (filter.AcceptsCallTo(Signatures.Monitor.Id))
                    {
                      if (logSynchronization)
                      {
                        // trace.Log.enter(Object, String);
                        at = stream.InjectBefore(
                          at,
                          CreateLogEnterInstructionsWithThisOnStack(stream, Signatures.Monitor.Id)
                        );
                      }
                    }

                    at++;
                  }
                  else if (stream[at].Name == "MONITOREXIT")
                  {
                    if (filter.AcceptsCallTo(Signatures.Monitor.Id))
                    {
                      if (logSynchronization)
                      {
                        // trace.Log.leave(String)
                        at = stream.InjectBefore(
                          at,
                          CreateLogLeaveInstructions(stream, Signatures.Monitor.Id, false)
                        );
                      }
                    }

                    at++;
                  }
                  else if (stream[at].Name == "ARRAYLENGTH")
                  {
                    // Array length reads are treated as external calls: enter before, leave after,
                    // when the length is on the stack for ret if values are logged.
                    if (filter.AcceptsCallTo(Signatures.ArrayLength.Id))
                    {
                      string method = Signatures.ArrayLength.Id;
                      if (logExternal)
                      {
                        // trace.Log.enter(String);
                        at = stream.InjectBefore(
                          at,
                          CreateLogEnterInstructions(
                            stream,
                            method,
                            LogValues.None,
                            false
                          )
                        );

                        // trace.Log.ret(int);
                        // trace.Log.leave(String)
                        at = stream.InjectAfter(
                          at,
                          CreateLogLeaveInstructions(stream, method, logValues)
                        );
                      }
                    }

                    at++;
                  }
                  else if (stream[at].Name == "PUTSTATIC" || stream[at].Name == "PUTFIELD")
                  {
                    Instruction instruction = stream[at];
                    string dataType = instruction["desc"];

                    // Field stores are logged only when values are, and only for field types with
                    // an arg overload. The stored value is on top of the stack, so StackArguments
                    // logs it as the last argument of the SetField signature.
                    if (logValues)
                    {
                      if (DataTypeToArgumentType(dataType) != null)
                      {
                        string method = Signatures.SetField(
                          instruction["owner"],
                          instruction["name"],
                          dataType
                        ).Id;

                        if (filter.AcceptsCallTo(method))
                        {
                          // trace.Log.enter(String);
                          at = stream.InjectBefore(
                            at,
                            CreateLogEnterInstructions(
                              stream,
                              method,
                              LogValues.StackArguments,
                              false
                            )
                          );

                          // trace.Log.leave(String)
                          at = stream.InjectAfter(
                            at,
                            CreateLogLeaveInstructions(stream, method, false)
                          );
                        }
                      }
                    }

                    at++;
                  }
                  else if (stream[at].Name.StartsWith("INVOKE"))
                  {
                    Instruction instruction = stream[at];
                    // Calls split three ways by the callee's entry in the cross reference:
                    // external calls, internal synchronized ones and other internal ones.
                    XRefNode target = dictionary.Find(
                      instruction["owner"],
                      instruction["name"],
                      instruction["desc"],
                      XRefNode.ItemKinds.Method,
                      XRefNode.Locations.Internal
                    );

                    if (target == null)
                    {
                      string method = Java.Assembler.ASM.ClassFile.GetMethodDescriptor(
                        instruction["owner"],
                        instruction["name"],
                        instruction["desc"]
                      );
                      // wait, wait(long), notify and notifyAll are logged with their receiver when
                      // synchronization is traced. Without that flag they go to the plain
                      // external-call handling in the outer else.
                      if (logSynchronization)
                      {
                        if (
                          method == Signatures.Wait.Id ||
                          method == Signatures.WaitLong.Id ||
                          method == Signatures.Notify.Id ||
                          method == Signatures.NotifyAll.Id
                        )
                        {
                          if (filter.AcceptsCallTo(method))
                          {
                            // wait(long) has the long timeout above the receiver, so the stack
                            // shuffle has to reach under a two-slot value.
                            if (method == Signatures.WaitLong.Id)
                            {
                              // trace.Log.enter(Object, String);
                              at = stream.InjectBefore(
                                at,
                                CreateLogEnterInstructionsWithThisAndLongOnStack(stream, method)
                              );
                            }
                            else
                            {
                              // trace.Log.enter(Object, String);
                              at = stream.InjectBefore(
                                at,
                                CreateLogEnterInstructionsWithThisOnStack(stream, method)
                              );
                            }

                            // trace.Log.leave(String)
                            at = stream.InjectAfter(
                              at,
                              CreateLogLeaveInstructions(stream, method, false)
                            );
                          }
                        }
                        else
                        {
                          if (filter.AcceptsCallTo(method))
                          {
                            // Other external calls are logged only with logExternal, passing the
                            // last argument from the stack and, when values are logged, the result
                            // to ret.
                            if (logExternal)
                            {
                              // trace.Log.enter(String);
                              at = stream.InjectBefore(
                                at,
                                CreateLogEnterInstructions(
                                  stream,
                                  method,
                                  logValues ? LogValues.StackArguments : LogValues.None,
                                  false
                                )
                              );

                              // trace.Log.ret(int);
                              // trace.Log.leave(String)
                              at = stream.InjectAfter(
                                at,
                                CreateLogLeaveInstructions(stream, method, logValues)
                              );
                            }
                          }
                        }
                      }
                      else
                      {
                        // Same handling as the external branch above, used when synchronization is
                        // not traced, so wait and notify are logged as ordinary calls here.
                        if (filter.AcceptsCallTo(method))
                        {
                          if (logExternal)
                          {
                            // trace.Log.enter(String);
                            at = stream.InjectBefore(
                              at,
                              CreateLogEnterInstructions(
                                stream,
                                method,
                                logValues ? LogValues.StackArguments : LogValues.None,
                                false
                              )
                            );

                            // trace.Log.ret(int);
                            // trace.Log.leave(String)
                            at = stream.InjectAfter(
                              at,
                              CreateLogLeaveInstructions(stream, method, logValues)
                            );
                          }
                        }
                      }

                      at++;
                    }
                    else if (target.IsSynchronized)
                    {
                      // Synchronized instance callees need nothing here, because their wrapper
                      // logs the synchronize entry itself.
                      if (NeedsSynchronizedStub(target))
                      {
                        at++;
                      }
                      else
                      {
                        string method = Signatures.Synchronize.Id;
                        // A synchronized callee that needs no wrapper is static, so only
                        // INVOKESTATIC is expected; any other invoke opcode throws
                        // ArgumentOutOfRangeException.
                        if (instruction.Name == "INVOKESTATIC")
                        {
                          if (filter.AcceptsCallTo(method))
                          {
                            if (logSynchronization)
                            {
                              // trace.Log.enter(String);
                              at = stream.InjectBefore(
                                at,
                                CreateLogEnterInstructionsWithStaticThis(
                                  stream,
                                  method,
                                  instruction["owner"]
                                )
                              );
                              // trace.Log.leave(String)
                              at = stream.InjectAfter(
                                at,
                                CreateLogLeaveInstructions(stream, method, false)
                              );
                            }
                          }

                          at++;
                        }
                        else
                        {
                          throw new ArgumentOutOfRangeException();
                        }
                      }
                    }
                    else
                    {
                      // Other internal calls are logged at the call site only when the callee does
                      // not log its own header, so one call is not logged twice. This branch
                      // checks neither logExternal nor logInternal.
                      if (filter.AcceptsCallTo(target) && !filter.UseHeader(target))
                      {
                        string method = target.Id;
                        // trace.Log.enter(String)
                        at = stream.InjectBefore(
                          at,
                          CreateLogEnterInstructions(
                            stream,
                            method,
                            logValues ? LogValues.StackArguments : LogValues.None,
                            false
                          )
                        );
                        // trace.Log.ret(int);
                        // trace.Log.leave(String)
                        at = stream.InjectAfter(
                          at,
                          CreateLogLeaveInstructions(stream, method, logValues)
                        );

                        at++;
                      }
                      else
                      {
                        at++;
                      }
                    }
                  }
                  else
                  {
                    at++;
                  }
                }

                // Set for every method found in the cross reference, whether or not anything was
                // injected.
                classFile.Modified = true;
              }
            }

            if (synchronizedMethods.Count > 0)
            {
              // Wrappers are built after the scan from the recorded requests, each with the
              // original name and signature.
              foreach (StubRequest synchronizedMethod in synchronizedMethods)
              {
                // !!! Add new methods at end
                Code stream = new Code(
                  classFile.AddMethod(
                    synchronizedMethod.Method.ItemName,
                    synchronizedMethod.Access,
                    synchronizedMethod.Method.ItemSignature,
                    synchronizedMethod.Exceptions
                  ).SelectSingleNode("code")
                );

                // Starting at -1 makes the first InjectAfter place ALOAD 0 at the start of the new
                // code, and each later InjectAfter appends after the previous instruction.
                int at = -1;
                string method = Signatures.Synchronize.Id;
                // load 'this
                at = stream.InjectAfter(
                  at,
                  stream.CreateInstruction(
                    "ALOAD",
                    "var",
                    "0"
                  )
                );

                // trace.Log.enter(Object, String); the filter decides as it did for the body's
                // leave, with the same caller.
                filter.SetCaller(synchronizedMethod.Method);
                if (logSynchronization && filter.AcceptsCallTo(method))
                {
                  at = stream.InjectAfter(
                    at,
                    CreateLogEnterInstructionsWithThisOnStack(stream, method)
                  );
                }

                // push parameters
                MethodDescriptor parameters = new MethodDescriptor(
                  synchronizedMethod.Method.ItemSignature
                );
                // Parameters are reloaded from slot 1 onward in declaration order, two-slot types
                // advancing by two, so they lie on the stack as the renamed body's signature
                // expects.
                int variableId = 1;
                for (int index = 0; index < parameters.Arguments.Length; index++)
                {
                  StorageClass storageClass = MethodDescriptor.GetStorageClass(
                    parameters.Arguments[index]
                  );

                  at = stream.InjectAfter(
                    at,
                    stream.CreateInstruction(
                      MethodDescriptor.GetInstructionCategory(storageClass) + "LOAD",
                      "var",
                      variableId.ToString()
                    )
                  );

                  variableId += MethodDescriptor.GetStorageSize(storageClass);
                }

                // The renamed body keeps its synchronized access, so the lock is taken when this
                // call runs, after the wrapper has logged its enter.
                at = stream.InjectAfter(
                  at,
                  stream.CreateInstruction(
                    "INVOKEVIRTUAL",
                    "owner",
                    synchronizedMethod.Method.ClassName,
                    "name",
                    StubName(synchronizedMethod.Method.ItemName),
                    "desc",
                    synchronizedMethod.Method.ItemSignature
                  )
                );
              }
            }

            Progress.Write("flushing " + classFile.Name);
            classFile.Save();
          }
          Progress.Step();
        }

        Progress.Write("applying changes");
        // Classes already saved one by one are applied to the archive here.
        archive.Classes.Save();
      }
      catch (Exception)
      {
        // The word list's Modified flag is cleared and the archive made read-only before the
        // exception is rethrown.
        if (words != null)
        {
          words.Modified = false;
        }

        archive.ReadOnly = true;
        modified = false;
        throw;
      }
      finally
      {
        // Runs on every exit, including the early return when trace.Log already exists. words goes
        // back to null so LogMessage stops using the disposed list.
        if (words != null)
        {
          words.Dispose();
          words = null;
        }

        Progress.Write("close archive");
        archive.Dispose();
      }

      Progress.Close();

      // Preverify works on the file on disk, after the archive has been disposed.
      if (modified)
      {
        Commands.Preverify(archiveFile);
      }
      return true;
    }

    /// <summary>
    /// Non-null only inside Execute while a word list is in use.
    /// </summary>
    private WordList words;

    /// <summary>
    /// What a wrapper needs, recorded before the method node is renamed: the cross reference entry
    /// with original name and signature, the access text without synchronized, and the declared
    /// exceptions.
    /// </summary>
    private struct StubRequest
    {
      public string Access;
      public XRefNode Method;
      public string[] Exceptions;
    }
  }
}
