namespace TorlaRia
{
}
