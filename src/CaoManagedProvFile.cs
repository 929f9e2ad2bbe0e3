/*
 * A file object returned both by the controller's CreateFile and by its own CreateFile, so files
 * can nest inside files. Like the extension, it lists variable names by filtering the controller's
 * static systemVariableMap, here for the File parent type, and it creates plain
 * CaoManagedProvVariable children. The constructor and dispose hooks complete without work, while
 * most other members, FinalInitialize included, raise NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using ORiN2.ManagedCaoProvBase;
using ORiN2.CAO.Provider.Utility;


namespace CaoProv.Microsoft.AzureIoT
{
    [Serializable]
    [ComVisible(false)]
    public class CaoManagedProvFile : CaoManagedProvFileBase
    {
        /// <summary>
        /// Runs base construction only and stores nothing.
        /// </summary>
        public CaoManagedProvFile()
            : base()
        { }
        protected override void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// The file holds no resources, so managed and unmanaged disposal are both empty.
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

        public override void Copy(string bstrName, string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override object DateCreated
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override object DateLastAccessed
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override object DateLastModified
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override void Delete(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        protected override object FinalExecute(string bstrCommand, object vntParam)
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

        public override void Move(string bstrName, string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override string Path
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override string Run(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override int Size
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override string Type
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override object Value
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

        public override object get_FileNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override object get_VariableNames(string bstrOption)
        {
            // Needs systemVariableMap to be assigned already, which the controller constructor
            // does; otherwise the loop dereferences null. With only the six Controller entries
            // that constructor adds, this returns an empty array: 0 names out of 6 keys.
            List<string> names = new List<string>();

            foreach (SystemVariableInfo info in CaoManagedProvController.systemVariableMap.Keys)
            {
                if (info.ParentObject == ParentObjectType.File)
                {
                    names.Add(info.Name);
                }
            }

            return names.ToArray();
        }

        protected override CaoManagedProvFileBase CreateFile(string name, string option)
        {
            // Child files use this same class and ignore name and option, so nothing here limits
            // how deep files nest.
            return new CaoManagedProvFile();
        }

        protected override CaoManagedProvVariableBase CreateVariable(string name, string option)
        {
            // Each call yields a fresh variable, and name and option are not read.
            return new CaoManagedProvVariable();
        }
    }
}
