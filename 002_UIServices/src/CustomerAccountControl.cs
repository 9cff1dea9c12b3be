namespace UIServices
{
    class CustomerAccountControl
    {
    }
}
