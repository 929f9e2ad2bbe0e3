/*
 * A command object that the controller's CreateCommand returns. Initialization and both dispose
 * hooks do no work, so creating and releasing a command succeeds. Every property getter and
 * setter, and Cancel and Execute, raise NotImplementedException to the caller.
 */
using System;
using System.Runtime.InteropServices;

using ORiN2.ManagedCaoProvBase;
using CONTROLLERLib;
using ORiN2.CAO.Provider.Utility;


namespace CaoProv.Microsoft.AzureIoT
{
    [Serializable]
    [ComVisible(false)]
    public class CaoManagedProvCommand : CaoManagedProvCommandBase
    {
        /// <summary>
        /// The name, option and parent are not kept, so the command holds no state of its own.
        /// </summary>
        protected override void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent)
        {
        }

        /// <summary>
        /// The class owns no managed or unmanaged resources, so neither dispose step has anything
        /// to release.
        /// </summary>
        protected override void DisposeManagedObjects()
        {
        }

        protected override void DisposeUnmanagedObjects()
        {
        }

        public override int Attribute
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override void Cancel()
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override object Execute(int lOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override string Help
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override object ID
        {
            get
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
            set
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
        }

        public override object Parameters
        {
            get
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
            set
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
        }

        public override int State
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override int Timeout
        {
            get
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
            set
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
        }
    }
}
