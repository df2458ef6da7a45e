using PC.Logistics;

public enum EResourceChangeSourceType {
    /// <summary>
    /// Taken straight from a resource.
    /// </summary>
    Scavenge,       // Bezpośrednio od zasobu
    Expedition,     // Ekspedycja
    Production,     // Produkcja
    /// <summary>
    /// Taken from a heap that holds a production's output.
    /// </summary>
    ProductionSupply,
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
