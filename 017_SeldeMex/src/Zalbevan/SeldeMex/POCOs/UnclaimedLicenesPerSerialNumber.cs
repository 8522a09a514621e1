namespace Zalbevan.SeldeMex.POCOs
{
    /// <summary>
    /// Used for Anonymous Identity flow - to get the number of licenses per a serial number
    /// </summary>
    public class UnclaimedLicenesPerSerialNumber
    {
        public string SerialNumber { get; set; }
         
        public int NumberOfUnclaimedLicenses { get; set; }
    }
}
