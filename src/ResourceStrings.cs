/*
 * Exposes localized text from the assembly's embedded resources through static, read-only string
 * properties. A single ResourceManager is built on first use from the base name
 * "_123Watermark.Resources" and is then shared by every property. Each property looks up the key
 * spelled exactly like its own name and passes the shared culture override, so one assignment to
 * Culture changes what every later read returns. No instance is needed or created; callers read
 * the properties directly, in any order, and the first read of any of them triggers the manager's
 * creation.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;


/// <summary>
/// GeneratedCode marks the class as output of StronglyTypedResourceBuilder, and DebuggerNonUserCode
/// makes the debugger step over these members by default, so breakpoints placed inside the getters
/// may not be hit under Just My Code.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
internal class ResourceStrings {
    
    /// <summary>
    /// Cache for the shared ResourceManager; it stays null until the ResourceManager property is
    /// first read and is never reset afterwards, so every later lookup reuses the same instance.
    /// </summary>
    private static global::System.Resources.ResourceManager resourceMan;
    
    /// <summary>
    /// Culture override passed to every GetString call; it starts as null, which makes
    /// ResourceManager resolve strings against the current thread's CurrentUICulture at the moment
    /// of each read.
    /// </summary>
    private static global::System.Globalization.CultureInfo resourceCulture;
    
    /// <summary>
    /// The constructor is empty and nothing in the class calls it; the CA1811 suppression keeps
    /// code analysis from flagging it as uncalled.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal ResourceStrings() {
    }

    /// <summary>
    /// EditorBrowsable(Advanced) can hide this member from code completion depending on editor
    /// settings, but it remains callable.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Resources.ResourceManager ResourceManager {
        get {
            // A plain reference comparison against null decides whether the manager still has to
            // be built; after the first successful assignment this branch is skipped on every
            // call.
            if (object.ReferenceEquals(resourceMan, null)) {
                // The base name plus the assembly tell ResourceManager where to look: the neutral
                // strings come from the embedded resource named after this base name, and other
                // cultures from satellite assemblies. If the base name does not match an embedded
                // resource, the lookups in the properties throw MissingManifestResourceException
                // rather than returning null.
                global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("_123Watermark.Resources", typeof(ResourceStrings).Assembly);
                // Building into a local and then assigning means the field only ever holds a fully
                // constructed manager; if two threads arrive here at once, each may build one and
                // the last assignment is kept, and both read the same resources.
                resourceMan = temp;
            }
            // Returns the cached manager, which from here on serves all property lookups.
            return resourceMan;
        }
    }
    
    /// <summary>
    /// Because the backing field is static, this override applies to every caller in the process
    /// rather than to one thread or form.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Globalization.CultureInfo Culture {
        get {
            // Returns whatever was last assigned, or null when nothing has been set, in which case
            // lookups follow CurrentUICulture.
            return resourceCulture;
        }
        set {
            // No validation is done; assigning null restores the default behaviour. For example,
            // after setting a culture such as fr-FR, a read looks for the key in fr-FR resources,
            // then in fr, then in the neutral resources, and returns the first match.
            resourceCulture = value;
        }
    }
    
    /// <summary>
    /// Each getter performs a fresh lookup on every read; only ResourceManager's internal caching
    /// of loaded resource sets avoids reloading, so changes to Culture take effect on the very next
    /// read.
    /// </summary>
    internal static string LocalizedText001 {
        get {
            // The key string must match the entry name in the resource file exactly; since
            // ResourceManager.IgnoreCase is false by default, a difference in letter case also
            // means no match. When the name exists in no culture along the fallback chain,
            // GetString returns null, so callers receive null rather than an exception.
            return ResourceManager.GetString("LocalizedText001", resourceCulture);
        }
    }
    
    internal static string LocalizedText002 {
        get {
            return ResourceManager.GetString("LocalizedText002", resourceCulture);
        }
    }
    
    internal static string LocalizedText003 {
        get {
            return ResourceManager.GetString("LocalizedText003", resourceCulture);
        }
    }
    
    internal static string LocalizedText004 {
        get {
            return ResourceManager.GetString("LocalizedText004", resourceCulture);
        }
    }
    
    internal static string LocalizedText005 {
        get {
            return ResourceManager.GetString("LocalizedText005", resourceCulture);
        }
    }
    
    internal static string LocalizedText006 {
        get {
            return ResourceManager.GetString("LocalizedText006", resourceCulture);
        }
    }
    
    internal static string LocalizedText007 {
        get {
            return ResourceManager.GetString("LocalizedText007", resourceCulture);
        }
    }
    
    internal static string LocalizedText008 {
        get {
            return ResourceManager.GetString("LocalizedText008", resourceCulture);
        }
    }
    
    internal static string LocalizedText009 {
        get {
            return ResourceManager.GetString("LocalizedText009", resourceCulture);
        }
    }
    
    /// <summary>
    /// Keys keep the three-digit zero padding, so this lookup uses "LocalizedText010"; an entry
    /// named "LocalizedText10" in the resource file would not be found and the property would
    /// return null.
    /// </summary>
    internal static string LocalizedText010 {
        get {
            return ResourceManager.GetString("LocalizedText010", resourceCulture);
        }
    }
    
    internal static string LocalizedText011 {
        get {
            return ResourceManager.GetString("LocalizedText011", resourceCulture);
        }
    }
    
    internal static string LocalizedText012 {
        get {
            return ResourceManager.GetString("LocalizedText012", resourceCulture);
        }
    }
    
    internal static string LocalizedText013 {
        get {
            return ResourceManager.GetString("LocalizedText013", resourceCulture);
        }
    }
    
    internal static string LocalizedText014 {
        get {
            return ResourceManager.GetString("LocalizedText014", resourceCulture);
        }
    }
    
    internal static string LocalizedText015 {
        get {
            return ResourceManager.GetString("LocalizedText015", resourceCulture);
        }
    }
    
    internal static string LocalizedText016 {
        get {
            return ResourceManager.GetString("LocalizedText016", resourceCulture);
        }
    }
    
    internal static string LocalizedText017 {
        get {
            return ResourceManager.GetString("LocalizedText017", resourceCulture);
        }
    }
    
    internal static string LocalizedText018 {
        get {
            return ResourceManager.GetString("LocalizedText018", resourceCulture);
        }
    }
    
    internal static string LocalizedText019 {
        get {
            return ResourceManager.GetString("LocalizedText019", resourceCulture);
        }
    }
    
    /// <summary>
    /// If the resource entry under this name holds a non-string value, GetString throws
    /// InvalidOperationException instead of converting it.
    /// </summary>
    internal static string LocalizedText020 {
        get {
            return ResourceManager.GetString("LocalizedText020", resourceCulture);
        }
    }
    
    internal static string LocalizedText021 {
        get {
            return ResourceManager.GetString("LocalizedText021", resourceCulture);
        }
    }
    
    internal static string LocalizedText022 {
        get {
            return ResourceManager.GetString("LocalizedText022", resourceCulture);
        }
    }
    
    internal static string LocalizedText023 {
        get {
            return ResourceManager.GetString("LocalizedText023", resourceCulture);
        }
    }
    
    internal static string LocalizedText024 {
        get {
            return ResourceManager.GetString("LocalizedText024", resourceCulture);
        }
    }
    
    internal static string LocalizedText025 {
        get {
            return ResourceManager.GetString("LocalizedText025", resourceCulture);
        }
    }
    
    internal static string LocalizedText026 {
        get {
            return ResourceManager.GetString("LocalizedText026", resourceCulture);
        }
    }
    
    internal static string LocalizedText027 {
        get {
            return ResourceManager.GetString("LocalizedText027", resourceCulture);
        }
    }
    
    internal static string LocalizedText028 {
        get {
            return ResourceManager.GetString("LocalizedText028", resourceCulture);
        }
    }
    
    internal static string LocalizedText029 {
        get {
            return ResourceManager.GetString("LocalizedText029", resourceCulture);
        }
    }
    
    internal static string LocalizedText030 {
        get {
            return ResourceManager.GetString("LocalizedText030", resourceCulture);
        }
    }
    
    internal static string LocalizedText031 {
        get {
            return ResourceManager.GetString("LocalizedText031", resourceCulture);
        }
    }
    
    internal static string LocalizedText032 {
        get {
            return ResourceManager.GetString("LocalizedText032", resourceCulture);
        }
    }
    
    internal static string LocalizedText033 {
        get {
            return ResourceManager.GetString("LocalizedText033", resourceCulture);
        }
    }
    
    internal static string LocalizedText034 {
        get {
            return ResourceManager.GetString("LocalizedText034", resourceCulture);
        }
    }
    
    internal static string LocalizedText035 {
        get {
            return ResourceManager.GetString("LocalizedText035", resourceCulture);
        }
    }
    
    /// <summary>
    /// The lookup depends on resourceCulture as read at call time, so a value fetched before
    /// Culture changes keeps its old language in whatever variable holds it.
    /// </summary>
    internal static string LocalizedText036 {
        get {
            return ResourceManager.GetString("LocalizedText036", resourceCulture);
        }
    }
    
    internal static string LocalizedText037 {
        get {
            return ResourceManager.GetString("LocalizedText037", resourceCulture);
        }
    }
    
    internal static string LocalizedText038 {
        get {
            return ResourceManager.GetString("LocalizedText038", resourceCulture);
        }
    }
    
    internal static string LocalizedText039 {
        get {
            return ResourceManager.GetString("LocalizedText039", resourceCulture);
        }
    }
    
    internal static string LocalizedText040 {
        get {
            return ResourceManager.GetString("LocalizedText040", resourceCulture);
        }
    }
    
    internal static string LocalizedText041 {
        get {
            return ResourceManager.GetString("LocalizedText041", resourceCulture);
        }
    }
    
    internal static string LocalizedText042 {
        get {
            return ResourceManager.GetString("LocalizedText042", resourceCulture);
        }
    }
    
    internal static string LocalizedText043 {
        get {
            return ResourceManager.GetString("LocalizedText043", resourceCulture);
        }
    }
    
    internal static string LocalizedText044 {
        get {
            return ResourceManager.GetString("LocalizedText044", resourceCulture);
        }
    }
    
    internal static string LocalizedText045 {
        get {
            return ResourceManager.GetString("LocalizedText045", resourceCulture);
        }
    }
    
    internal static string LocalizedText046 {
        get {
            return ResourceManager.GetString("LocalizedText046", resourceCulture);
        }
    }
    
    internal static string LocalizedText047 {
        get {
            return ResourceManager.GetString("LocalizedText047", resourceCulture);
        }
    }
    
    internal static string LocalizedText048 {
        get {
            return ResourceManager.GetString("LocalizedText048", resourceCulture);
        }
    }
    
    internal static string LocalizedText049 {
        get {
            return ResourceManager.GetString("LocalizedText049", resourceCulture);
        }
    }
    
    internal static string LocalizedText050 {
        get {
            return ResourceManager.GetString("LocalizedText050", resourceCulture);
        }
    }
    
    internal static string LocalizedText051 {
        get {
            return ResourceManager.GetString("LocalizedText051", resourceCulture);
        }
    }
    
    internal static string LocalizedText052 {
        get {
            return ResourceManager.GetString("LocalizedText052", resourceCulture);
        }
    }
    
    internal static string LocalizedText053 {
        get {
            return ResourceManager.GetString("LocalizedText053", resourceCulture);
        }
    }
    
    internal static string LocalizedText054 {
        get {
            return ResourceManager.GetString("LocalizedText054", resourceCulture);
        }
    }
    
    internal static string LocalizedText055 {
        get {
            return ResourceManager.GetString("LocalizedText055", resourceCulture);
        }
    }
    
    internal static string LocalizedText056 {
        get {
            return ResourceManager.GetString("LocalizedText056", resourceCulture);
        }
    }
    
    internal static string LocalizedText057 {
        get {
            return ResourceManager.GetString("LocalizedText057", resourceCulture);
        }
    }
    
    internal static string LocalizedText058 {
        get {
            return ResourceManager.GetString("LocalizedText058", resourceCulture);
        }
    }
    
    /// <summary>
    /// Renaming this property does not rename the key: the literal passed to GetString and the
    /// entry in the resource file must be changed together, or the property returns null.
    /// </summary>
    internal static string LocalizedText059 {
        get {
            return ResourceManager.GetString("LocalizedText059", resourceCulture);
        }
    }
    
    internal static string LocalizedText060 {
        get {
            return ResourceManager.GetString("LocalizedText060", resourceCulture);
        }
    }
    
    internal static string LocalizedText061 {
        get {
            return ResourceManager.GetString("LocalizedText061", resourceCulture);
        }
    }
    
    internal static string LocalizedText062 {
        get {
            return ResourceManager.GetString("LocalizedText062", resourceCulture);
        }
    }
    
    internal static string LocalizedText063 {
        get {
            return ResourceManager.GetString("LocalizedText063", resourceCulture);
        }
    }
    
    internal static string LocalizedText064 {
        get {
            return ResourceManager.GetString("LocalizedText064", resourceCulture);
        }
    }
    
    internal static string LocalizedText065 {
        get {
            return ResourceManager.GetString("LocalizedText065", resourceCulture);
        }
    }
    
    internal static string LocalizedText066 {
        get {
            return ResourceManager.GetString("LocalizedText066", resourceCulture);
        }
    }
    
    internal static string LocalizedText067 {
        get {
            return ResourceManager.GetString("LocalizedText067", resourceCulture);
        }
    }
    
    internal static string LocalizedText068 {
        get {
            return ResourceManager.GetString("LocalizedText068", resourceCulture);
        }
    }
    
    internal static string LocalizedText069 {
        get {
            return ResourceManager.GetString("LocalizedText069", resourceCulture);
        }
    }
    
    internal static string LocalizedText070 {
        get {
            return ResourceManager.GetString("LocalizedText070", resourceCulture);
        }
    }
    
    internal static string LocalizedText071 {
        get {
            return ResourceManager.GetString("LocalizedText071", resourceCulture);
        }
    }
    
    internal static string LocalizedText072 {
        get {
            return ResourceManager.GetString("LocalizedText072", resourceCulture);
        }
    }
    
    internal static string LocalizedText073 {
        get {
            return ResourceManager.GetString("LocalizedText073", resourceCulture);
        }
    }
    
    internal static string LocalizedText074 {
        get {
            return ResourceManager.GetString("LocalizedText074", resourceCulture);
        }
    }
    
    internal static string LocalizedText075 {
        get {
            return ResourceManager.GetString("LocalizedText075", resourceCulture);
        }
    }
    
    internal static string LocalizedText076 {
        get {
            return ResourceManager.GetString("LocalizedText076", resourceCulture);
        }
    }
    
    internal static string LocalizedText077 {
        get {
            return ResourceManager.GetString("LocalizedText077", resourceCulture);
        }
    }
    
    internal static string LocalizedText078 {
        get {
            return ResourceManager.GetString("LocalizedText078", resourceCulture);
        }
    }
    
    internal static string LocalizedText079 {
        get {
            return ResourceManager.GetString("LocalizedText079", resourceCulture);
        }
    }
    
    /// <summary>
    /// The property and the key share a name only by convention; the code links them solely through
    /// the string literal, which is what the lookup actually uses.
    /// </summary>
    internal static string LocalizedText080 {
        get {
            return ResourceManager.GetString("LocalizedText080", resourceCulture);
        }
    }
    
    internal static string LocalizedText081 {
        get {
            return ResourceManager.GetString("LocalizedText081", resourceCulture);
        }
    }
    
    internal static string LocalizedText082 {
        get {
            return ResourceManager.GetString("LocalizedText082", resourceCulture);
        }
    }
    
    internal static string LocalizedText083 {
        get {
            return ResourceManager.GetString("LocalizedText083", resourceCulture);
        }
    }
    
    internal static string LocalizedText084 {
        get {
            return ResourceManager.GetString("LocalizedText084", resourceCulture);
        }
    }
    
    internal static string LocalizedText085 {
        get {
            return ResourceManager.GetString("LocalizedText085", resourceCulture);
        }
    }
    
    internal static string LocalizedText086 {
        get {
            return ResourceManager.GetString("LocalizedText086", resourceCulture);
        }
    }
    
    internal static string LocalizedText087 {
        get {
            return ResourceManager.GetString("LocalizedText087", resourceCulture);
        }
    }
    
    internal static string LocalizedText088 {
        get {
            return ResourceManager.GetString("LocalizedText088", resourceCulture);
        }
    }
    
    internal static string LocalizedText089 {
        get {
            return ResourceManager.GetString("LocalizedText089", resourceCulture);
        }
    }
    
    internal static string LocalizedText090 {
        get {
            return ResourceManager.GetString("LocalizedText090", resourceCulture);
        }
    }
    
    internal static string LocalizedText091 {
        get {
            return ResourceManager.GetString("LocalizedText091", resourceCulture);
        }
    }
    
    internal static string LocalizedText092 {
        get {
            return ResourceManager.GetString("LocalizedText092", resourceCulture);
        }
    }
    
    internal static string LocalizedText093 {
        get {
            return ResourceManager.GetString("LocalizedText093", resourceCulture);
        }
    }
    
    internal static string LocalizedText094 {
        get {
            return ResourceManager.GetString("LocalizedText094", resourceCulture);
        }
    }
    
    internal static string LocalizedText095 {
        get {
            return ResourceManager.GetString("LocalizedText095", resourceCulture);
        }
    }
    
    internal static string LocalizedText096 {
        get {
            return ResourceManager.GetString("LocalizedText096", resourceCulture);
        }
    }
    
    internal static string LocalizedText097 {
        get {
            return ResourceManager.GetString("LocalizedText097", resourceCulture);
        }
    }
    
    internal static string LocalizedText098 {
        get {
            return ResourceManager.GetString("LocalizedText098", resourceCulture);
        }
    }
    
    internal static string LocalizedText099 {
        get {
            return ResourceManager.GetString("LocalizedText099", resourceCulture);
        }
    }
    
    /// <summary>
    /// The numbering continues to three digits here, so "LocalizedText100" and "LocalizedText010"
    /// are separate keys, and keeping the padding consistent is what keeps each property paired
    /// with its own entry.
    /// </summary>
    internal static string LocalizedText100 {
        get {
            return ResourceManager.GetString("LocalizedText100", resourceCulture);
        }
    }
    
    internal static string LocalizedText101 {
        get {
            return ResourceManager.GetString("LocalizedText101", resourceCulture);
        }
    }
    
    internal static string LocalizedText102 {
        get {
            return ResourceManager.GetString("LocalizedText102", resourceCulture);
        }
    }
    
    internal static string LocalizedText103 {
        get {
            return ResourceManager.GetString("LocalizedText103", resourceCulture);
        }
    }
    
    internal static string LocalizedText104 {
        get {
            return ResourceManager.GetString("LocalizedText104", resourceCulture);
        }
    }
    
    internal static string LocalizedText105 {
        get {
            return ResourceManager.GetString("LocalizedText105", resourceCulture);
        }
    }
    
    internal static string LocalizedText106 {
        get {
            return ResourceManager.GetString("LocalizedText106", resourceCulture);
        }
    }
    
    internal static string LocalizedText107 {
        get {
            return ResourceManager.GetString("LocalizedText107", resourceCulture);
        }
    }
    
    internal static string LocalizedText108 {
        get {
            return ResourceManager.GetString("LocalizedText108", resourceCulture);
        }
    }
    
    internal static string LocalizedText109 {
        get {
            return ResourceManager.GetString("LocalizedText109", resourceCulture);
        }
    }
    
    internal static string LocalizedText110 {
        get {
            return ResourceManager.GetString("LocalizedText110", resourceCulture);
        }
    }
    
    internal static string LocalizedText111 {
        get {
            return ResourceManager.GetString("LocalizedText111", resourceCulture);
        }
    }
    
    internal static string LocalizedText112 {
        get {
            return ResourceManager.GetString("LocalizedText112", resourceCulture);
        }
    }
    
    /// <summary>
    /// A satellite resource set for the active culture may omit this entry, in which case the
    /// neutral value is returned through fallback rather than null.
    /// </summary>
    internal static string LocalizedText113 {
        get {
            return ResourceManager.GetString("LocalizedText113", resourceCulture);
        }
    }
    
    internal static string LocalizedText114 {
        get {
            return ResourceManager.GetString("LocalizedText114", resourceCulture);
        }
    }
    
    internal static string LocalizedText115 {
        get {
            return ResourceManager.GetString("LocalizedText115", resourceCulture);
        }
    }
    
    internal static string LocalizedText116 {
        get {
            return ResourceManager.GetString("LocalizedText116", resourceCulture);
        }
    }
    
    internal static string LocalizedText117 {
        get {
            return ResourceManager.GetString("LocalizedText117", resourceCulture);
        }
    }
    
    internal static string LocalizedText118 {
        get {
            return ResourceManager.GetString("LocalizedText118", resourceCulture);
        }
    }
    
    internal static string LocalizedText119 {
        get {
            return ResourceManager.GetString("LocalizedText119", resourceCulture);
        }
    }
    
    internal static string LocalizedText120 {
        get {
            return ResourceManager.GetString("LocalizedText120", resourceCulture);
        }
    }
    
    internal static string LocalizedText121 {
        get {
            return ResourceManager.GetString("LocalizedText121", resourceCulture);
        }
    }
    
    internal static string LocalizedText122 {
        get {
            return ResourceManager.GetString("LocalizedText122", resourceCulture);
        }
    }
    
    /// <summary>
    /// Adding another string follows the same pattern: add an entry to the resource file and a
    /// static getter that passes that exact entry name and resourceCulture to the shared manager.
    /// </summary>
    internal static string LocalizedText123 {
        get {
            return ResourceManager.GetString("LocalizedText123", resourceCulture);
        }
    }
    
}
