/// <summary>
/// Build channel kinds, from release and release candidate through to development.
/// </summary>
public enum SWVersionType
{
    RELEASE,
    RELEASECANDIDATE,
    REVIEWERRELEASE,
    DEV
}
