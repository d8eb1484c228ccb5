namespace Peltafen.Gui.Services;

// A source of item icons (blocks, entities) that ItemIconRegistry holds; its callers ask it for nothing yet.
public interface IItemIconProvider;
