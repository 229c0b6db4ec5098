namespace SPFLookup
{
}
