using System.Runtime.InteropServices;

/// <summary>
/// The native block that Module1.g_wrapper points to: its first 4 bytes hold, as an int, the
/// GCHandle of the one GarnoRia.
/// </summary>
internal struct GarnoRiaWrapper {
    public int m_hGarnoRia;
}

internal unsafe partial class Module1 {
    internal static GarnoRiaWrapper* g_wrapper;

    /// <summary>
    /// Creates the GarnoRia, keeps it alive with a GCHandle and writes that handle into block.
    /// </summary>
    internal static GarnoRiaWrapper* InitializeWrapper(GarnoRiaWrapper* block) {
        block->m_hGarnoRia = GCHandle.ToIntPtr(GCHandle.Alloc(new GarnoRia())).ToInt32();
        return block;
    }
}
