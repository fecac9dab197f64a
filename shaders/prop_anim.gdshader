// Animated props: flags, rotors, lanterns and wings (plainest form).
shader_type spatial;

uniform sampler2D albedo_tex : source_color;
uniform vec4 albedo_color : source_color = vec4(1.0);
uniform int mode = 0;
uniform vec3 pole = vec3(0.0);
uniform vec3 cloth_dir = vec3(1.0, 0.0, 0.0);
uniform vec3 wave_dir = vec3(0.0, 0.0, 1.0);
uniform float cloth_width = 1.0;
uniform float cloth_min_y = 0.0;
uniform vec3 body = vec3(0.0);
uniform vec3 span_axis = vec3(1.0, 0.0, 0.0);
uniform vec3 flap_axis = vec3(0.0, 0.0, 1.0);
uniform float amount = 0.0;
uniform float speed = 1.0;
uniform float phase = 0.0;
uniform float glow = 0.0;

void fragment() {
	vec4 c = texture(albedo_tex, UV) * albedo_color;
	ALBEDO = c.rgb;
	EMISSION = c.rgb * glow * float(mode == 2);
}
