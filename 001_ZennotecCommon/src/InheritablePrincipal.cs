/*
 * Lets a custom class derive from Principal and be created or looked up as its own type T. The
 * constructor sets the base class's context and its new-object flag by reflection, since Principal
 * offers no public setter for either. The static FindByIdentity overloads hide Principal's
 * versions so that lookups build instances of T.
 */
using System.DirectoryServices.AccountManagement;

namespace Zennotec.Common
{
    public abstract class InheritablePrincipal<T> : Principal
    {
        public InheritablePrincipal(PrincipalContext context)
        {

            AccessibleContext = context;
            // Marks the object as new, not yet stored in the directory.
            Unpersisted = true;
        }

        protected PrincipalContext AccessibleContext
        {
            get => Context;
            set => typeof(Principal).InvokeMember("ContextRaw", System.Reflection.BindingFlags.SetProperty | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, this, new object[] { value });
        }

        protected bool Unpersisted
        {
            get => (bool)typeof(Principal).InvokeMember("unpersisted", System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, this, null);
            set => typeof(Principal).InvokeMember("unpersisted", System.Reflection.BindingFlags.SetField | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, this, new object[] { value });
        }

        /// <summary>
        /// Passing typeof(T) makes a match come back built as T; the return type is still
        /// Principal, so callers cast.
        /// </summary>
        public static new Principal FindByIdentity(PrincipalContext context, string identityValue) => Principal.FindByIdentityWithType(context, typeof(T), identityValue);


        public static new Principal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) => Principal.FindByIdentityWithType(context, typeof(T), identityType, identityValue);

    }
}
