namespace RenneDor
{
}
