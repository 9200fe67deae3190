namespace GSPro
{
    /// <summary>
    /// A reply from GSPro: 200 result, 201 player info (with Player), 202 ready, 203 round ended,
    /// 5xx failure.
    /// </summary>
    public class ResponseData
    {
        public int Code { get; set; }
        public string Message { get; set; }
        public Player Player { get; set; }
    }

    public class Player
    {
        public string Handed { get; set; }
        public string Club { get; set; }
        public float DistanceToTarget { get; set; }
        public string Surface { get; set; }
    }
}
