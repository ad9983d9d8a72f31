/*
 * Record built by ParseXMLToEntity from one XML transaction and serialized as the body sent to
 * /sync. PK, SK and POSType fill a default on their first read when unset or whitespace, and keep
 * it in the backing field. Later changes to LocationId, TransNumber or OpenDate therefore no
 * longer change the key.
 */
using System;

namespace POSGatewayService.Dtos
{
    public class POSEntity
    {
        public string PK
        {
            get
            {
                if (String.IsNullOrWhiteSpace(pk))
                {
                    // For example, LocationId 7 gives Location#7.
                    pk = $"Location#{LocationId}";
                }
                return pk;
            }
            set
            {
                pk = value;
            }
        }
        public string SK
        {
            get
            {
                if (String.IsNullOrWhiteSpace(sk))
                {
                    // TransNumber 42 gives TransNumber#42#Date# followed by the short date, which
                    // is formatted in the machine's current culture.
                    sk = $"TransNumber#{TransNumber}#Date#{OpenDate.ToShortDateString()}";
                }
                return sk;
            }
            set
            {
                sk = value;
            }
        }

        public int LocationId { get; set; }


        public string POSType
        {
            get
            {
                if (String.IsNullOrWhiteSpace(posType))
                {
                    posType = "PixelPoS";
                }
                return posType;
            }
            set
            {
                posType = value;
            }
        }

        public int TransNumber { get; set; }
        public DateTime OpenDate { get; set; }
        public string RawsData { get; set; }

        private string pk;
        private string sk;
        private string posType;
    }
}
