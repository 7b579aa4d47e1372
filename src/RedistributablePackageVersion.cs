/*
 * Members take implicit values from zero in declared order, so reordering them changes any stored
 * numbers.
 */
namespace drarotix.app
{
    public enum RedistributablePackageVersion
    {
        VC2005x86,
        VC2005x64,
        VC2008x86,
        VC2008x64,
        VC2010x86,
        VC2010x64,
        VC2012x86,
        VC2012x64,
        VC2013x86,
        VC2013x64,
        VC2015x86,
        VC2015x64,
        VC2017x86,
        VC2017x64,
        VC2015to2019x86,
        VC2015to2019x64
    }
}
