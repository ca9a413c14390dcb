namespace JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.Resources {
    using System;
    
    
    /// <summary>
    ///   Une classe de ressource fortement typée destinée, entre autres, à la consultation des chaînes localisées.
    /// </summary>
    // Cette classe a été générée automatiquement par la classe StronglyTypedResourceBuilder
    // à l'aide d'un outil, tel que ResGen ou Visual Studio.
    // Pour ajouter ou supprimer un membre, modifiez le fichier .ResX, puis réexécutez ResGen
    // avec l'option /str ou régénérez votre projet VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class NonLocalized {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal NonLocalized() {
        }
        
        /// <summary>
        ///   Retourne l'instance ResourceManager mise en cache utilisée par cette classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.Reso" +
                            "urces.NonLocalized", typeof(NonLocalized).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Remplace la propriété CurrentUICulture du thread actuel pour toutes
        ///   les recherches de ressources à l'aide de cette classe de ressource fortement typée.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &quot;ActivateUsbFramesLogsKey&quot;.
        /// </summary>
        internal static string ActivateUsbFramesLogsKey {
            get {
                return ResourceManager.GetString("ActivateUsbFramesLogsKey", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &quot;Number of bytes received from the TCP client is less than 3.&quot;.
        /// </summary>
        internal static string CheckHeaderAndGetLengthLessThan3 {
            get {
                return ResourceManager.GetString("CheckHeaderAndGetLengthLessThan3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &quot;Number of bytes received from the TCP client ans more than 256.&quot;.
        /// </summary>
        internal static string CheckHeaderAndGetLengthMoreThan256 {
            get {
                return ResourceManager.GetString("CheckHeaderAndGetLengthMoreThan256", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &quot;Modbus TCP protocol identifier must be 00 00 hexadecimal.&quot;.
        /// </summary>
        internal static string CheckHeaderAndGetLengthProtocolIdentifierIsWrong {
            get {
                return ResourceManager.GetString("CheckHeaderAndGetLengthProtocolIdentifierIsWrong", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &quot;Client Disconnected&quot;.
        /// </summary>
        internal static string CommunicateWithClientClientDisconnected {
            get {
                return ResourceManager.GetString("CommunicateWithClientClientDisconnected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &quot;TCP client socket exception.&quot;.
        /// </summary>
        internal static string CommunicateWithClientSocketException {
            get {
                return ResourceManager.GetString("CommunicateWithClientSocketException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &quot;Bad Modbus TCP header.&quot;.
        /// </summary>
        internal static string CommunicateWithClientWrongHeader {
            get {
                return ResourceManager.GetString("CommunicateWithClientWrongHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &quot;Number of bytes received from the TCP client is not equal to the specified length.&quot;.
        /// </summary>
        internal static string CommunicateWithClientWrongLength {
            get {
                return ResourceManager.GetString("CommunicateWithClientWrongLength", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &quot;DefaultNumberOfCharactersToWaitFor&quot;.
        /// </summary>
        internal static string DefaultNumberOfCharactersToWaitFor {
            get {
                return ResourceManager.GetString("DefaultNumberOfCharactersToWaitFor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &quot;Double value format error exception. Reading : {0}.&quot;.
        /// </summary>
        internal static string ErrorDoubleFormatException {
            get {
                return ResourceManager.GetString("ErrorDoubleFormatException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &quot;MaxClients&quot;.
        /// </summary>
        internal static string MaxClientsXmlKey {
            get {
                return ResourceManager.GetString("MaxClientsXmlKey", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &quot;MinPollInterval&quot;.
        /// </summary>
        internal static string MinPollIntervalXmlKey {
            get {
                return ResourceManager.GetString("MinPollIntervalXmlKey", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &quot;Unable to close ModbusTcpServer.ClientStream because it has been already disposed.&quot;.
        /// </summary>
        internal static string ModbusTcpServerObjectDisposedExceptionCloseClientStream {
            get {
                return ResourceManager.GetString("ModbusTcpServerObjectDisposedExceptionCloseClientStream", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &quot;Unable to close ModbusTcpServer.TcpClient because it has been already disposed.&quot;.
        /// </summary>
        internal static string ModbusTcpServerObjectDisposedExceptionCloseTcpClient {
            get {
                return ResourceManager.GetString("ModbusTcpServerObjectDisposedExceptionCloseTcpClient", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &quot;Unable to disconnect ModbusTcpServer.TcpClient because it has been already disposed.&quot;.
        /// </summary>
        internal static string ModbusTcpServerObjectDisposedExceptionDisconnectTcpClient {
            get {
                return ResourceManager.GetString("ModbusTcpServerObjectDisposedExceptionDisconnectTcpClient", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &quot;NumberOfCharactersToWaitFor&quot;.
        /// </summary>
        internal static string NumberOfCharactersToWaitForKey {
            get {
                return ResourceManager.GetString("NumberOfCharactersToWaitForKey", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &quot;TcpPort&quot;.
        /// </summary>
        internal static string TcpPortKey {
            get {
                return ResourceManager.GetString("TcpPortKey", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &quot;Unable to find protocol supported instance for language : {0}.&quot;.
        /// </summary>
        internal static string UnableToFindKeyInAppConfig {
            get {
                return ResourceManager.GetString("UnableToFindKeyInAppConfig", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &quot;UsbDefaultBufferTimeOut&quot;.
        /// </summary>
        internal static string UsbDefaultBufferTimeOutKey {
            get {
                return ResourceManager.GetString("UsbDefaultBufferTimeOutKey", resourceCulture);
            }
        }
    }
}
