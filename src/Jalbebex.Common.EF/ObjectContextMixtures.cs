using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Reflection;

namespace Jalbebex.Common.EF
{
    /// <summary>
    /// Collection of useful methods that could be applied to the context directly.
    /// </summary>
    public static class ObjectContextMixtures
    {
        /// <summary>
        /// Fully recreate underlying state manager. Also, these method could be applied to context with AutoDetectChanges mode.
        /// </summary>
        /// <param name="context"></param>
        public static void RecreateStateManager(this ObjectContext context)
        {
            // Relies on private field names of ObjectContext. When they are absent this throws
            // before anything is changed, rather than leaving the context half reset.
            var workspaceField = typeof(ObjectContext).GetField("_workspace", BindingFlags.Instance | BindingFlags.NonPublic);
            if (workspaceField == null)
                throw new System.InvalidOperationException("Unable to find _workspace private field in ObjectContext. Perharps field name was changed");

            var workspace = (MetadataWorkspace)workspaceField.GetValue(context);

            var stateManagerField = typeof(ObjectContext).GetField("_objectStateManager", BindingFlags.Instance | BindingFlags.NonPublic);
            if (stateManagerField == null)
                throw new System.InvalidOperationException("Unable to find _objectStateManager private field in ObjectContext. Perharps field name was changed");
            // The workspace is reused, and every entry is dropped at once instead of detaching
            // entities one by one.
            stateManagerField.SetValue(context, new ObjectStateManager(workspace));
        }
    }
}
