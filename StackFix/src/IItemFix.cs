/*
 * Contract for an item fix: enabled-state query plus one-time installation.
 */
namespace StackFix {
  interface IItemFix {
    bool Enabled { get; }

    void ApplyFix();
  }
}
