namespace ProjectJailbreak
{
    // What Deployer.Inspect finds in the game folder.
    public enum GameFolderState
    {
        Clean,          // vanilla: none of the mod's entries are there
        DeployedByUs,   // a ledger of ours says the mod is (or was being) moved in
        LegacyInstall,  // our old install from before the payload mode
        ForeignMod,     // another mod's BepInEx
    }
}
