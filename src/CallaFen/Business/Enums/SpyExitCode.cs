namespace CallaFen.Business.Enums
{
    /// <summary>
    /// Code de retour de CallaFen
    /// </summary>
    public enum SpyExitCode
    {
        /// <summary>
        /// Pas d'erreur
        /// </summary>
        ExitSuccessful,
        /// <summary>
        /// Erreur inconnue
        /// </summary>
        UnknownError,
        /// <summary>
        /// Nombre de paramètres invalide
        /// </summary>
        InvalidParametersCount,
        /// <summary>
        /// No comm established with command lines
        /// </summary>
        InvalidIpAddress,
        /// <summary>
        /// No comm established with command lines
        /// </summary>
        InvalidTcpPort,
        /// <summary>
        /// No comm established with command lines
        /// </summary>
        InvalidPipeName,
        /// <summary>
        /// No comm established with command lines
        /// </summary>
        IpAddressNotProvided,
        /// <summary>
        /// No comm established with command lines
        /// </summary>
        TcpPortNotProvided,
        /// <summary>
        /// No comm established with command lines
        /// </summary>
        PipeNameNotProvided,
        /// <summary>
        /// La communication a été coupée par le produit ou l'interface PC
        /// </summary>
        ExitBeforeEndOfDownload,
        /// <summary>
        /// No comm established with command lines
        /// </summary>
        InvalidUsbAddress,
        /// <summary>
        /// No comm established with command lines
        /// </summary>
        UsbAddressNotProvided,
        /// <summary>
        /// No comm established with command lines
        /// </summary>
        InvalidUsbSerialNumber,
        /// <summary>
        /// No comm established with command lines
        /// </summary>
        UsbSerialNumberNotProvided,
        /// <summary>
        /// No comm established with command lines
        /// </summary>
        SynchroProcessWaitHandleNameNotProvided,
        /// <summary>
        /// No comm established with command lines
        /// </summary>
        SynchrRemoteCommandWaitHandleNameNotProvided,
    }
}
