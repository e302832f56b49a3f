namespace NorveDex.Platform.Licensing
{
    /// <summary>
    /// 许可状态：Valid / Grace / Degraded / Revoked。
    /// </summary>
    public enum LicenseState
    {
        /// <summary>
        /// Valid is 0, the default, so an unset LicenseState reads as Valid.
        /// </summary>
        Valid,
        Grace,
        Degraded,
        Revoked
    }
}
