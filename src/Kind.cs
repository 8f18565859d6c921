namespace PyroOverdrive
{
    /// <summary>
    /// What an item is. Bootstrap never builds kinds 14 to 19 and limits Remote, Cannon and every
    /// kind from 14 up to one item, so the recharging gadgets start at 20.
    /// </summary>
    public enum Kind
    {
        Shell = 0,
        Rocket = 1,
        Heuler = 2,
        Dart = 3,
        Cluster = 4,
        Chain = 5,
        Smoke = 6,
        Candle = 7,
        Mortar = 8,
        Battery = 9,
        Box = 10,
        Remote = 11,
        Cannon = 12,
        Laser = 13,
        RingShadow = 20,
        RingGravity = 21,
        Launcher = 22,
        Rifter = 23,
        Clock = 24,
        Orb = 25
    }
}
