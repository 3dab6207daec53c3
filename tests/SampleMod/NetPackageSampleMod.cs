// A mod's own network package, which a player without the mod must not be sent.
public class NetPackageSampleMod : NetPackage { }
