namespace Rebex.TinySftpServer.Properties {
    /// <summary>
    ///   Pomocná třída pro prostředek zajišťující v aplikaci aplikací fungující silně orientované čtení.
    /// </summary>
    // Tato třída byla generována pomocí nástroje třídy StronglyTypedResourceBuilder
    // s využitím třetího nástroje, jako je ResGen nebo Visual Studio.
    // Chcete-li přidat nebo odebrat některý člen, upravte soubor .ResX a spusťte
    // ResGen konkrétně s nastavením pro /str nebo znovu spusťte Visual Studio.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Vrací zde uloženou instanci ResourceManager používanou touto třídou.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            // The resource manager is created on first access and reused afterwards; without a
            // lock two threads may each build one, and the last assignment wins, which is harmless
            // because both read the same embedded resources.
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Rebex.TinySftpServer.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Přepisuje vlastnost CurrentUICulture aktuálního vlákna pro všechny
        ///   vyhledání prostředků pomocí této silně orientované třídy prostředků.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            // A null culture means lookups follow the current thread's UI culture; setting a value
            // overrides that for every lookup made through this class.
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
    }
}
