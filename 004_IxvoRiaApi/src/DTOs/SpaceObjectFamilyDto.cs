namespace IxvoRia.Api.DTOs;
