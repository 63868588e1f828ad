/*
 * A request type with no fields, so an instance carries no data.
 */
namespace Contracts.Dto;

public class GetUserInfoRequestDto
{

}
