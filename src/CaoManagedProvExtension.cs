/*
 * An extension object returned by the controller's CreateExtension. Its variable list comes from
 * the controller's shared static systemVariableMap, filtered to entries whose parent is Extension.
 * The variables it creates are plain CaoManagedProvVariable instances. Apart from the constructor,
 * the dispose hooks, the name list and CreateVariable, its members raise NotImplementedException.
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
    public class CaoManagedProvExtension : CaoManagedProvExtensionBase
    {
        public CaoManagedProvExtension()
            : base()
        { }
        protected override void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// No resources are owned, so both disposal steps are empty.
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

        /// <summary>
        /// Reads the map the controller constructor fills. Names come back with their stored letter
        /// case. That constructor adds only Controller entries, so unless other code adds Extension
        /// entries the result is an empty string array.
        /// </summary>
        public override object get_VariableNames(string bstrOption)
        {
            List<string> names = new List<string>();

            foreach (SystemVariableInfo info in CaoManagedProvController.systemVariableMap.Keys)
            {
                if (info.ParentObject == ParentObjectType.Extension)
                {
                    names.Add(info.Name);
                }
            }

            return names.ToArray();
        }

        protected override CaoManagedProvVariableBase CreateVariable(string name, string option)
        {
            // Name and option are not read, and each call returns a separate new variable.
            return new CaoManagedProvVariable();
        }
    }
}
