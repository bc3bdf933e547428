namespace EnterpriseInstaller
{
    /// <summary>
    /// What setup does with the database
    /// </summary>
    public enum DatabaseAction
    {
        DoNothing,
        OverwriteDatabase,
        UpgradeDatabase
    }
}
