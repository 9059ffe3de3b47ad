using Newtonsoft.Json;

namespace IxlaZo.Shared
{
    /// <summary>
    /// DTO for updating a matrix assignment
    /// </summary>
    public class MatrixAssignmentUpdateDto
    {
        /// <summary>
        /// ID of the discipline-class matrix
        /// </summary>
        [JsonProperty("clashPriorityAssignmentMatrixId")]
        public string ClashPriorityAssignmentMatrixId { get; set; }
    }
}
