namespace MelveVo.Plugin.Marketplace.Allegro.Services;

/// <summary>
/// Represents the Allegro marketplace integration manager
/// </summary>
public interface IAllegroManager
{
}
