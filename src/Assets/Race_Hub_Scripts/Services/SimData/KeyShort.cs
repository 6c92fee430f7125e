namespace Assets.Race_Hub_Scripts.Services.SimData
{
    public enum KeyShort
    {
        Minvalue = 0,
        SectorCount = 1,
        MaxGear,
        RpmMax,
        RPM,
        RPM_Bar,
        Speed,
        Gear,
        Unit_SPD,
        Unit_Temp,
        Unit_Fuel,
        DffLast,
        DffPB,
        DffBest_D_Bar,
        DffPB_D_Bar,
        DffSB_D_Bar,
        DriverState,
        PenaltyTime,
        RaceTime,
        DeltaLastSector,
        DeltaBestSector,
        DeltaClassBestSector,
        DeltaSBestSector,
        DeltaPBestSector,
        DffBest,
        DeltaClassBest,
        DffSB,
        // CurLpt + n is the time of sector n; each reference key below is followed by its sector keys.
        CurLpt = 59,
        LastLpt = 100,
        BestLpt = 120,
        PBlpt = 140,
        SBlpt = 160,
        ClassBestLaptime = 180,
        _Drivers_Reserved_Start = 1000,
        _Drivers_Reserved_End = 1999,
        Maxvalue = 2000
    }
}
