// Stand-in skeleton (not the real library): the type declarations of namespace MelonLoader; their members live in the partial files of stubs/.
namespace MelonLoader
{
    public partial class MelonMod { }
    public static partial class MelonLogger { }
    public static partial class MelonPreferences { }
    public partial class MelonPreferences_Category { }
    public partial class MelonPreferences_Entry<T> { }
}
