using PC.Logistics;

public enum EResourceChangeSourceType {
    /// <summary>
    /// Taken straight from a resource.
    /// </summary>
    Scavenge,       // Bezpośrednio od zasobu
    Expedition,     // Ekspedycja
    Production,     // Produkcja
    Consumption,
    /// <summary>
    /// Delivery.
    /// </summary>
    Supply,         // Dostawa
    /// <summary>
    /// Heap storage.
    /// </summary>
    Heap,           // Stertowisko
    Event,
    None
}
