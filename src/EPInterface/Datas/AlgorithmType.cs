/*
 * Lists the end-point algorithms a detector column can use; members take the default values 0 to
 * 14 in declaration order, so ALG_NONE is 0.
 */
namespace EPInterface.Datas
{
    /// <summary>
    /// End-point algorithm of a detector column (EPDColumn.algorithmType).
    /// </summary>
    public enum AlgorithmType
    {
        ALG_NONE,
        ALG_RISE_VALUE,
        ALG_FALL_VALUE,
        ALG_FALL_PERCENT,
        ALG_RISE_PERCENT,
        ALG_RANGE_IN,
        ALG_GRADIENT,
        ALG_PEAK,
        ALG_VALLEY,
        ALG_MIN_FALL_PERCENT,
        ALG_MIN_RISE_PERCENT,
        ALG_MAX_FALL_PERCENT,
        ALG_MAX_RISE_PERCENT,
        ALG_RISE_FALL,
        ALG_FALL_RISE,
    }
}
