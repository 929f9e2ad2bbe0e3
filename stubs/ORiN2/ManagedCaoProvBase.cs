// Stand-in for the host engine's managed provider base library (namespace ORiN2.ManagedCaoProvBase),
// which can't be had here. Written from the provider's callers in src/ alone: the abstract members
// that src/ overrides, the members that it calls, and the host-side calls that reach the overrides
// (creating the controller by ProgId, Connect, Disconnect, Execute, AddVariable, Value, Dispose).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ORiN2.ManagedCaoProvBase
{
    /// <summary>Common base of every provider object.</summary>
    public abstract class CaoManagedProvBase : IDisposable
    {
        public string Name { get; private set; }
        public CaoManagedProvBase Parent { get; private set; }

        protected abstract void DisposeManagedObjects();
        protected abstract void DisposeUnmanagedObjects();

        protected virtual void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent)
        {
        }

        protected virtual object FinalExecute(string bstrCommand, object vntParam)
        {
            throw new NotImplementedException();
        }

        protected virtual CaoManagedProvVariableBase CreateVariable(string name, string option)
        {
            throw new NotImplementedException();
        }

        public virtual object get_VariableNames(string bstrOption)
        {
            throw new NotImplementedException();
        }

        /// <summary>Host side: runs a command on this object.</summary>
        public object Execute(string bstrCommand, object vntParam)
        {
            return FinalExecute(bstrCommand, vntParam);
        }

        /// <summary>Host side: creates a child variable and initializes it with this object as its parent.</summary>
        public CaoManagedProvVariableBase AddVariable(string bstrName, string bstrOption)
        {
            CaoManagedProvVariableBase variable = CreateVariable(bstrName, bstrOption);
            variable.Name = bstrName;
            variable.Parent = this;
            variable.FinalInitialize(bstrName, bstrOption, this);
            return variable;
        }

        public void Dispose()
        {
            DisposeManagedObjects();
            DisposeUnmanagedObjects();
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>The event a controller raises for each message it receives.</summary>
    public delegate void CaoProvOnMessageEventHandler(CaoManagedProvMessageBase pMsg);

    public abstract class CaoManagedProvControllerBase : CaoManagedProvBase
    {
        /// <summary>Stands for the system registry: ProgId to the class registered under it.</summary>
        private static readonly Dictionary<string, Type> s_registeredClasses = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Raised by FireOnMessage; the member that _ICaoProvControllerEvents.OnMessage names.</summary>
        public event CaoProvOnMessageEventHandler OnMessage;

        public abstract int Attribute { get; }
        public abstract string Help { get; }

        protected abstract void FinalConnect(string bstrName, string bstrOption);
        protected abstract void FinalDisconnect();
        public abstract object get_CommandNames(string bstrOption);
        public abstract object get_ExtensionNames(string bstrOption);
        public abstract object get_FileNames(string bstrOption);
        public abstract object get_RobotNames(string bstrOption);
        public abstract object get_TaskNames(string bstrOption);
        protected abstract CaoManagedProvCommandBase CreateCommand(string name, string option);
        protected abstract CaoManagedProvExtensionBase CreateExtension(string name, string option);
        protected abstract CaoManagedProvFileBase CreateFile(string name, string option);
        protected abstract CaoManagedProvRobotBase CreateRobot(string name, string option);
        protected abstract CaoManagedProvTaskBase CreateTask(string name, string option);

        /// <summary>Host side: connects the controller.</summary>
        public void Connect(string bstrName, string bstrOption)
        {
            FinalConnect(bstrName, bstrOption);
        }

        /// <summary>Host side: disconnects the controller.</summary>
        public void Disconnect()
        {
            FinalDisconnect();
        }

        protected void FireOnMessage(CaoManagedProvMessageBase message, int lOption)
        {
            CaoProvOnMessageEventHandler handler = OnMessage;
            if (handler != null)
            {
                handler(message);
            }
        }

        /// <summary>Records the class under its ProgId, as regasm does for a local server.</summary>
        protected static void RegisterLocalServer(Type type, string progId)
        {
            lock (s_registeredClasses)
            {
                s_registeredClasses[progId] = type;
            }
        }

        public static void RegasmUnregisterLocalServer(Type type)
        {
            lock (s_registeredClasses)
            {
                foreach (string progId in new List<string>(s_registeredClasses.Keys))
                {
                    if (s_registeredClasses[progId] == type)
                    {
                        s_registeredClasses.Remove(progId);
                    }
                }
            }
        }

        /// <summary>Host side: creates the controller registered under the ProgId.</summary>
        public static CaoManagedProvControllerBase CreateInstance(string progId)
        {
            Type type;
            lock (s_registeredClasses)
            {
                if (!s_registeredClasses.TryGetValue(progId, out type))
                {
                    throw new COMException("Class not registered: " + progId, unchecked((int)0x80040154));
                }
            }
            // Activator.CreateInstance builds the object in this process, whereas COM activation
            // of a local server would start a separate server process.
            return (CaoManagedProvControllerBase)Activator.CreateInstance(type);
        }
    }

    public abstract class CaoManagedProvOutprocessControllerBase : CaoManagedProvControllerBase
    {
        /// <summary>
        /// The description is ignored and only the ProgId mapping is kept in memory; nothing is
        /// written to the system registry.
        /// </summary>
        public static void RegasmRegisterLocalServer(Type type, string progId, string description)
        {
            RegisterLocalServer(type, progId);
        }
    }

    public abstract class CaoManagedProvVariableBase : CaoManagedProvBase
    {
        public abstract int Attribute { get; }
        public abstract string Help { get; }
        public abstract int Microsecond { get; }
        public abstract object Value { get; set; }
    }

    public abstract class CaoManagedProvMessageBase : CaoManagedProvBase
    {
        public abstract void Clear();
        public abstract void Reply(object vntData);
        public abstract object DateTime { get; }
        public abstract string Description { get; }
        public abstract string Destination { get; }
        public abstract int Number { get; }
        public abstract string Source { get; }
        public abstract object Value { get; }
    }

    public abstract class CaoManagedProvCommandBase : CaoManagedProvBase
    {
        public abstract int Attribute { get; }
        public abstract string Help { get; }
        public abstract void Cancel();
        public abstract object Execute(int lOption);
        public abstract object ID { get; set; }
        public abstract object Parameters { get; set; }
        public abstract int State { get; }
        public abstract int Timeout { get; set; }
    }

    public abstract class CaoManagedProvExtensionBase : CaoManagedProvBase
    {
        public abstract int Attribute { get; }
        public abstract string Help { get; }
        public abstract object ID { get; set; }
    }

    public abstract class CaoManagedProvFileBase : CaoManagedProvBase
    {
        public abstract int Attribute { get; }
        public abstract string Help { get; }
        public abstract object ID { get; set; }
        public abstract void Copy(string bstrName, string bstrOption);
        public abstract object DateCreated { get; }
        public abstract object DateLastAccessed { get; }
        public abstract object DateLastModified { get; }
        public abstract void Delete(string bstrOption);
        public abstract void Move(string bstrName, string bstrOption);
        public abstract string Path { get; }
        public abstract string Run(string bstrOption);
        public abstract int Size { get; }
        public abstract string Type { get; }
        public abstract object Value { get; set; }
        public abstract object get_FileNames(string bstrOption);
        protected abstract CaoManagedProvFileBase CreateFile(string name, string option);
    }

    public abstract class CaoManagedProvRobotBase : CaoManagedProvBase
    {
        public abstract int Attribute { get; }
        public abstract string Help { get; }
        public abstract object ID { get; set; }
        public abstract void Accelerate(int lAxis, float fAccel, float fDecel);
        public abstract void Change(string bstrName);
        public abstract void Chuck(string bstrOption);
        public abstract void Drive(int lNo, float fMov, string bstrOpt);
        public abstract void GoHome();
        public abstract void Halt(string bstrOption);
        public abstract void Hold(string bstrOption);
        public abstract void Move(int lComp, object vntPose, string bstrOpt);
        public abstract void Rotate(object vntRotSuf, float fDeg, object vntPivot, string bstrOpt);
        public abstract void Speed(int lAxis, float fSpeed);
        public abstract void Unchuck(string bstrOption);
        public abstract void Unhold(string bstrOption);
    }

    public abstract class CaoManagedProvTaskBase : CaoManagedProvBase
    {
        public abstract int Attribute { get; }
        public abstract string Help { get; }
        public abstract object ID { get; set; }
        public abstract void Delete(string bstrOption);
        public abstract string FileName { get; }
        public abstract void Start(int lMode, string bstrOption);
        public abstract void Stop(int lMode, string bstrOption);
    }
}
