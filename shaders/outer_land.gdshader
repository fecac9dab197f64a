// Far land around the play area (plainest form).
shader_type spatial;

uniform sampler2D tex_grass : source_color;
uniform sampler2D noise_tex;
uniform sampler2D fade_pano_day : source_color;
uniform sampler2D fade_pano_golden : source_color;
uniform sampler2D fade_pano_night : source_color;
uniform vec3 fade_weights = vec3(1.0, 0.0, 0.0);
uniform vec3 fade_tint = vec3(1.0);
uniform float fade_start = 420.0;
uniform float fade_end = 1150.0;

void fragment() {
	ALBEDO = texture(tex_grass, UV * 32.0).rgb;
}
